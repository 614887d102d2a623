/*
 * In-memory and file log sink that Start installs into Debug. Every entry gets an increasing id
 * and is written and flushed to the current file when its level is in saveLevel. It also goes onto
 * a swap queue for incremental reads and onto a bounded per-level queue. GetLog returns either a
 * full rebuild, which merges the per-level queues by id for the requested levels, or, when the
 * levels match the previous request, only the lines added since. A timer fires at each local
 * midnight to open a new file and delete files older than remainDays.
 */
using JalvaDor.Time;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;

namespace JalvaDor.Debug
{
    public class LogPool : IDebug
    {

        /// <summary>
        /// Replaced on every successful Start; the static GetLog and Flush act on it.
        /// </summary>
        private static LogPool instance;
        public readonly LogConfig config;

        private LogPool(LogConfig config)
        {
            this.config = config;
            //计时器刷缓存写文件
            var curdatetime = DateTime.Now;
            logWriter = GetWriter(curdatetime);

            // Milliseconds to the next midnight: starting at 18:00 gives 6 h = 21,600,000. Later
            // ticks come every 86,400,000 ms, and both values fit in an int.
            int firsttime = (int)(curdatetime.Date.AddDays(1) - curdatetime).TotalMilliseconds;
            int secondTime = (int)TimeSpan.FromDays(1).TotalMilliseconds;
            logTaskTimer = new Timer(ZeroTask, null, firsttime, secondTime);
        }

        void ZeroTask(object obj)
        {
            DateTime curDt = DateTime.Now;
            this.SwitchWriter(curDt);//写文件
            this.DeleteOutdatedLogFiles(curDt);//删除期限外的文件
        }
        void SwitchWriter(DateTime now)
        {
            // The switch holds lockWrite, so no write or flush is on the old writer while it is
            // flushed and disposed; later ones take the new writer under the same lock.
            lock (lockWrite)
            using (var oldWriter = this.logWriter)
            {
                var newWriter = GetWriter(now);
                this.logWriter = newWriter;
                oldWriter.Flush();
            }
        }
        void DeleteOutdatedLogFiles(DateTime now)
        {
            var logFileDir = new DirectoryInfo(Directory.GetCurrentDirectory() + "/logs");
            var files = logFileDir.GetFiles("*.log");
            // A file is removed once its creation time plus remainDays is before now. With
            // remainDays 7, a file created at 00:00 on day 1 goes in the midnight run of day 8,
            // because that run's now is just past day 8 00:00.
            var deleteFiles = files.Where(p => p.CreationTime.AddDays(config.remainDays) < now).ToList();
            deleteFiles.ForEach((p) =>
            {
                try
                {
                    p.Delete();
                }
                catch (Exception e)
                {
                    // The failure goes straight to AddLog, so the line has no timestamp prefix and
                    // skips Debug's level filter. It is cached as a Warning and reaches the file
                    // only if saveLevel includes Warning.
                    AddLog("删除过时日志文件时发生异常!\t" + e.Message, DebugLevel.Warning);
                }
            });
        }

        StreamWriter GetWriter(DateTime dateTime)
        {
            string filedir = Directory.GetCurrentDirectory() + "/logs";
            // The logs folder sits under the current working directory and is created on first
            // use.
            if (!Directory.Exists(filedir))
            {
                Directory.CreateDirectory(filedir);
            }
            // A StreamWriter given a path creates the file, or overwrites one with the same name.
            return new StreamWriter(filedir + "/" + getLogFileName(dateTime));
        }


        Timer logTaskTimer { get; }


        string getLogFileName(DateTime curDatetime)
        {
            // The name is the time from TimeConvert with no separators, plus .log.
            return TimeConvert.TimeToString(curDatetime, TimeStyle.MMddhhmmss, string.Empty, string.Empty, string.Empty) + ".log";
        }
        /// <summary>
        /// Order matters here: saveLevel is set before Debug.Start routes output to this instance.
        /// A null config changes nothing.
        /// </summary>
        public static void Start(LogConfig config)
        {
            if (config != null)
            {
                var old = instance;
                instance = new LogPool(config);
                saveLevel = config.saveLevel;//设定存储等级
                // This also sets Debug's print filter; entries filtered there never reach this
                // class.
                Debug.Start(instance, config.logLevel);//设定日志等级
                if (old != null)
                {
                    // The replaced instance stops its midnight timer and closes its file.
                    old.logTaskTimer.Dispose();
                    lock (old.lockWrite) old.logWriter.Dispose();
                }
            }
        }

        StreamWriter logWriter { get; set; }

        /// <summary>
        /// Last logid of each level in the most recent full rebuild, or 0 when that level had none.
        /// </summary>
        ulong log_id;
        ulong Info_id;
        ulong warning_id;
        ulong ImportantLog_id;
        ulong error_id;
        ulong fatal_id;


        /// <summary>
        /// Ids start at 1 because the getter increments first, so 0 can stand for no entry.
        /// </summary>
        private ulong _logid = 0;
        /// <summary>
        /// Each read takes a new id, so reading it twice skips a number; GetLogId reads the current
        /// value without taking one.
        /// </summary>
        private ulong logid
        {
            get
            {
                lock (logidLock)
                {
                    _logid++;
                    return _logid;
                }
            }
        }

        private ulong GetLogId()
        {
            lock (logidLock)
            {
                return _logid;
            }
        }
        public int logCacheCount { get { return config.logCacheCount; } }
        public int InfoCacheCount { get { return config.InfoCacheCount; } }
        public int warningCacheCount { get { return config.warningCacheCount; } }
        public int ImportantLogCaheCount { get { return config.ImportantLogCacheCount; } }
        public int errorCacheCount { get { return config.errorCacheCount; } }
        public int FatalCacheCount { get { return config.FatalCacheCount; } }

        /// <summary>
        /// Totals per level since start; unlike the queues, they are never trimmed.
        /// </summary>
        public static ulong logCount { get; private set; }
        public static ulong InfoCount { get; private set; }
        public static ulong warningCount { get; private set; }
        public static ulong ImportantlogCount { get; private set; }
        public static ulong errorCount { get; private set; }
        public static ulong fatalCount { get; private set; }

        /// <summary>
        /// Bounded per-level queues, each trimmed to its config limit and used for full rebuilds.
        /// </summary>
        readonly Queue<LogMessage> logs = new Queue<LogMessage>();
        readonly Queue<LogMessage> Infos = new Queue<LogMessage>();
        readonly Queue<LogMessage> warnings = new Queue<LogMessage>();
        readonly Queue<LogMessage> ImportantLogs = new Queue<LogMessage>();
        readonly Queue<LogMessage> errors = new Queue<LogMessage>();
        readonly Queue<LogMessage> Fatals = new Queue<LogMessage>();

        /// <summary>
        /// logidLock guards the id counter, lockObj the per-level queues and counts, lockWrite the
        /// file writer and locktmpCache the incremental queue.
        /// </summary>
        readonly object logidLock = new object();
        readonly object lockObj = new object();
        readonly object lockWrite = new object();
        readonly object locktmpCache = new object();

        /// <summary>
        /// Levels written to file, set by Start from config.
        /// </summary>
        static DebugLevel m_saveLevel;

        /// <summary>
        /// 需要文件存储的日志等级
        /// </summary>
        public static DebugLevel saveLevel
        {
            get
            {
                return m_saveLevel;
            }

            set
            {
                m_saveLevel = value;
                // Fires on every assignment, including the first one from Start.
                if (SaveLevelChange != null) SaveLevelChange.Invoke(m_saveLevel);
            }
        }
        /// <summary>
        /// 日志存储等级变化后调用（初次赋值也会触发）
        /// </summary>
        public static event Action<DebugLevel> SaveLevelChange;

        public static void Flush()
        {
            if (instance != null)
                instance.FlushFile();
        }

        /// <summary>
        /// The flush shares lockWrite with the writes in AddLog and the midnight switch, and takes
        /// the writer that is current inside it.
        /// </summary>
        void FlushFile()
        {
            var write = this.logWriter;
            if (write != null)
            {
                lock (lockWrite)
                {
                    write = this.logWriter;
                    write.Flush();
                }
            }
        }
        /// <summary>
        /// 添加日志
        /// </summary>
        /// <param name="str"></param>
        /// <param name="level"></param>
        public void AddLog(string str, DebugLevel level)
        {
            // Every entry gets an id, even one that is neither written nor cached, so ids across
            // all levels form the single order that ResetlogStrs merges by.
            var logmsg = new LogMessage(logid, level, str);
            var writer = this.logWriter;//本地变量写入
            if (writer != null)
            {
                // The level is tested as a mask, so a value with any bit in saveLevel is written.
                // Each line is flushed at once, so the file is current without calling Flush.
                if ((level & LogPool.saveLevel) != 0)
                {//设定存储
                    lock (lockWrite)
                    {
                        writer = this.logWriter;
                        writer.WriteLine(logmsg.logstr);
                        writer.Flush();
                    }
                }

            }
            lock (locktmpCache)
            {
                // Every level is queued here, so the incremental path of GetLog returns all new
                // entries, whatever levels were asked for.
                tmpCachelog.Enqueue(logmsg);
            }
            lock (lockObj)
            {
                // Only exact single levels are counted and cached; a combined or unknown value is
                // still written and queued for incremental reads.
                switch (level)
                {
                    case DebugLevel.Log:
                        logCount++;
                        ReleaseFirst(logs, logmsg, logCacheCount);
                        break;
                    case DebugLevel.Info:
                        InfoCount++;
                        ReleaseFirst(Infos, logmsg, InfoCacheCount);
                        break;
                    case DebugLevel.Warning:
                        warningCount++;
                        ReleaseFirst(warnings, logmsg, warningCacheCount);
                        break;
                    case DebugLevel.ImportantLog:
                        ImportantlogCount++;
                        ReleaseFirst(ImportantLogs, logmsg, ImportantLogCaheCount);
                        break;
                    case DebugLevel.Error:
                        errorCount++;
                        ReleaseFirst(errors, logmsg, errorCacheCount);
                        break;
                    case DebugLevel.Fatal:
                        fatalCount++;
                        ReleaseFirst(Fatals, logmsg, FatalCacheCount);
                        break;
                    default:
                        break;
                }
            }
        }

        /// <summary>
        /// There is one enqueue per call, so one dequeue keeps Count at or under limit. With limit
        /// 100, the 101st entry drops the oldest; a limit of 0 or less keeps nothing.
        /// </summary>
        void ReleaseFirst(Queue<LogMessage> list, LogMessage newLog, int limit)
        {
            list.Enqueue(newLog);
            if (list.Count > limit)
            {
                list.Dequeue();
            }
        }

        string ResetlogStrs(List<LogMessage> tmplogs, List<LogMessage> tmpinfos, List<LogMessage> tmpwarnings, List<LogMessage> tmpimportantLogs, List<LogMessage> tmperrors, List<LogMessage> tmpfatal, DebugLevel level)
        {
            void setlogsId(List<LogMessage> _logs, List<LogMessage> _infos, List<LogMessage> _warnings, List<LogMessage> _importantLogs, List<LogMessage> _errors, List<LogMessage> _fatals)
            {
                if (_logs.Count == 0)
                    log_id = 0;
                else
                    log_id = _logs[_logs.Count - 1].logid;

                if (_infos.Count == 0)
                    Info_id = 0;
                else
                    Info_id = _infos[_infos.Count - 1].logid;

                if (_warnings.Count == 0)
                    warning_id = 0;
                else
                    warning_id = _warnings[_warnings.Count - 1].logid;

                if (_importantLogs.Count == 0)
                    ImportantLog_id = 0;
                else
                    ImportantLog_id = _importantLogs[_importantLogs.Count - 1].logid;


                if (_errors.Count == 0)
                    error_id = 0;
                else
                    error_id = _errors[_errors.Count - 1].logid;

                if (_fatals.Count == 0)
                    fatal_id = 0;
                else
                    fatal_id = _fatals[_fatals.Count - 1].logid;
            }
            StringBuilder builder = new StringBuilder();
            // Remembered so that the next GetLog with the same levels takes the incremental path.
            lastGetLevel = level;
            // A list takes part only when it has entries and its level is asked for; lists left
            // out are never indexed.
            bool logCaching = tmplogs.Count > 0 && (lastGetLevel & DebugLevel.Log) != 0;
            bool InfoCaching = tmpinfos.Count > 0 && (lastGetLevel & DebugLevel.Info) != 0;
            bool warningCaching = tmpwarnings.Count > 0 && (lastGetLevel & DebugLevel.Warning) != 0;
            bool ImportantlogCaching = tmpimportantLogs.Count > 0 && (lastGetLevel & DebugLevel.ImportantLog) != 0;
            bool errorCaching = tmperrors.Count > 0 && (lastGetLevel & DebugLevel.Error) != 0;
            bool fatalCache = tmpfatal.Count > 0 && (lastGetLevel & DebugLevel.Fatal) != 0;

            int logindex = 0;
            int Infoindex = 0;
            int warningindex = 0;
            int ImportantLogIndex = 0;
            int errorindex = 0;
            int fatalindex = 0;

            // If no list takes part, type stays 0, nothing is appended and the loop ends on the
            // first pass with an empty result.
            DebugLevel type = 0;
            ulong tmpCacheid = ulong.MaxValue;

            while (true)
            {
                if (logCaching && tmplogs[logindex].logid < tmpCacheid)
                {
                    tmpCacheid = tmplogs[logindex].logid;
                    type = DebugLevel.Log;
                }
                if (InfoCaching && tmpinfos[Infoindex].logid < tmpCacheid)
                {
                    tmpCacheid = tmpinfos[Infoindex].logid;
                    type = DebugLevel.Info;
                }
                if (warningCaching && tmpwarnings[warningindex].logid < tmpCacheid)
                {
                    tmpCacheid = tmpwarnings[warningindex].logid;
                    type = DebugLevel.Warning;
                }
                if (ImportantlogCaching && tmpimportantLogs[ImportantLogIndex].logid < tmpCacheid)
                {
                    tmpCacheid = tmpimportantLogs[ImportantLogIndex].logid;
                    type = DebugLevel.ImportantLog;
                }
                if (errorCaching && tmperrors[errorindex].logid < tmpCacheid)
                {
                    tmpCacheid = tmperrors[errorindex].logid;
                    type = DebugLevel.Error;
                }
                if (fatalCache && tmpfatal[fatalindex].logid < tmpCacheid)
                {
                    tmpCacheid = tmpfatal[fatalindex].logid;
                    type = DebugLevel.Fatal;
                }
                switch (type)
                {
                    case DebugLevel.Log:
                        builder.AppendLine(tmplogs[logindex++].logstr);
                        break;
                    case DebugLevel.Info:
                        builder.AppendLine(tmpinfos[Infoindex++].logstr);
                        break;
                    case DebugLevel.Warning:
                        builder.AppendLine(tmpwarnings[warningindex++].logstr);
                        break;
                    case DebugLevel.ImportantLog:
                        builder.AppendLine(tmpimportantLogs[ImportantLogIndex++].logstr);
                        break;
                    case DebugLevel.Error:
                        builder.AppendLine(tmperrors[errorindex++].logstr);
                        break;
                    case DebugLevel.Fatal:
                        builder.AppendLine(tmpfatal[fatalindex++].logstr);
                        break;
                    default:
                        break;
                }
                if (logindex >= tmplogs.Count) { logCaching = false; }
                if (Infoindex >= tmpinfos.Count) { InfoCaching = false; }
                if (warningindex >= tmpwarnings.Count) { warningCaching = false; }
                if (ImportantLogIndex >= tmpimportantLogs.Count) { ImportantlogCaching = false; }
                if (errorindex >= tmperrors.Count) { errorCaching = false; }
                if (fatalindex >= tmpfatal.Count) { fatalCache = false; }
                if (!(logCaching || warningCaching || errorCaching || InfoCaching || ImportantlogCaching || fatalCache))
                    break;
                // Reset so that the next pass can pick any remaining head.
                tmpCacheid = ulong.MaxValue;
            }
            // Records the last id of each whole snapshot, including levels that were not printed.
            setlogsId(tmplogs, tmpinfos, tmpwarnings, tmpimportantLogs, tmperrors, tmpfatal);
            lock (locktmpCache)
            {
                // Only entries up to the last id in this rebuild's snapshots are dropped; those
                // logged after the snapshots stay for the next incremental read.
                ulong coveredId = new[] { log_id, Info_id, warning_id, ImportantLog_id, error_id, fatal_id }.Max();
                tmpCachelog = new Queue<LogMessage>(tmpCachelog.Where(p => p.logid > coveredId));
            }

            return builder.ToString();
        }



        /// <summary>
        /// Entries since the last GetLog; AddLogs swaps it for a new queue and ResetlogStrs drops
        /// the ones its rebuild covered.
        /// </summary>
        Queue<LogMessage> tmpCachelog = new Queue<LogMessage>();

        /// <summary>
        /// -1 sets every bit, so the first GetLog with any narrower mask does a full rebuild.
        /// </summary>
        DebugLevel lastGetLevel = (DebugLevel)(-1);
        /// <summary>
        /// Reused by AddLogs and cleared after each call.
        /// </summary>
        StringBuilder incLogCache = new StringBuilder();
        string AddLogs()
        {
            Queue<LogMessage> tmp;
            // Swapping under the lock lets AddLog keep queuing into the new queue while the old
            // one is drained outside the lock.
            lock (locktmpCache)
            {
                tmp = tmpCachelog;
                tmpCachelog = new Queue<LogMessage>();
            }
            while (tmp.Count > 0)
            {
                incLogCache.AppendLine(tmp.Dequeue().logstr);
            }
            string str = incLogCache.ToString();
            if (str == null) str = string.Empty;
            incLogCache.Clear();
            return str;
        }


        /// <summary>
        /// The default asks for Log, Warning and Error. Example: a first call with the default
        /// differs from -1, so it rebuilds from the caches; an identical second call returns only
        /// the lines added since, in arrival order.
        /// </summary>
        public static string GetLog(DebugLevel level = DebugLevel.Log | DebugLevel.Warning | DebugLevel.Error)
        {
            // Before Start there is nothing to read.
            if (instance == null) return string.Empty;
            string msg;
            if (level != instance.lastGetLevel)
            {//等级切换需要读取完整的缓存
                List<LogMessage> tmplogs = null, tmpinfos = null, tmpwarnings = null, tmpimportantLogs = null, tmperrors = null, tmpfatals = null;
                // The snapshots are copied under lockObj, so the merge can run while AddLog keeps
                // adding entries.
                lock (instance.lockObj)
                {
                    tmplogs = new List<LogMessage>(instance.logs);
                    tmpinfos = new List<LogMessage>(instance.Infos);
                    tmpwarnings = new List<LogMessage>(instance.warnings);
                    tmpimportantLogs = new List<LogMessage>(instance.ImportantLogs);
                    tmperrors = new List<LogMessage>(instance.errors);
                    tmpfatals = new List<LogMessage>(instance.Fatals);
                }
                msg = instance.ResetlogStrs(tmplogs, tmpinfos, tmpwarnings, tmpimportantLogs, tmperrors, tmpfatals, level);
            }
            else
            {
                msg = instance.AddLogs();
            }
            return msg;
        }
    }
}
