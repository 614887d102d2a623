/*
 * Static logging front end: each Log, Info, Warning, ImportantLog, Error or Fatal call is dropped
 * unless its level bit is set in logLevel. Otherwise it is built in a pooled StringBuilder as a
 * bracketed timestamp, a bracketed level name and the text, then handed to the current IDebug sink
 * and to logEvent subscribers. The sink is a private Debug that writes to the console until Start
 * installs another. A timer started by the static constructor counts seconds of uptime into
 * timevalue, and StartTiming with GetRunTime measures elapsed milliseconds under string keys.
 */
using JalvaDor.Time;
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Text;
using System.Threading;

namespace JalvaDor.Debug
{
    public class Debug : IDebug
    {
        /// <summary>
        /// Current sink, set by Start or created lazily by the instance getter.
        /// </summary>
        private static IDebug m_instance;
        /// <summary>
        /// Only touched through Interlocked, so reads and increments of this 64-bit value stay
        /// whole even in a 32-bit process.
        /// </summary>
        private static long _timevalue;//每秒自增一次

        /// <summary>
        /// 运行时间，每秒加1
        /// </summary>
        static Timer timer;
        /// <summary>
        /// Rises on each sink assignment or lazy creation and falls in the finalizer; the shared
        /// timer is disposed once it reaches zero or below.
        /// </summary>
        static int instanceCnt = 0;
        private Debug() { }

        /// <summary>
        /// Raised after the sink with each finished line and its level, and only for messages that
        /// passed the level filter.
        /// </summary>
        public static event Action<string, DebugLevel> logEvent;

        /// <summary>
        /// Bit mask of levels to print; the default lets only Log through until Start or the setter
        /// changes it. It is volatile so Print on other threads sees new values.
        /// </summary>
        private static volatile DebugLevel _logLevel = DebugLevel.Log;
        /// <summary>
        /// 日志等级
        /// </summary>
        public static DebugLevel logLevel
        {
            get
            {
                return _logLevel;
            }
            set
            {
                _logLevel = value;
                // Fires on every assignment, even when the value is unchanged; Start writes the
                // field directly and so does not raise it.
                if (LogLevelChange != null) LogLevelChange.Invoke(_logLevel);
            }
        }

        /// <summary>
        /// 日志等级变化 (初次赋值也会变化)
        /// </summary>
        public static event Action<DebugLevel> LogLevelChange;

        #region 日志等级前缀
        const string LOGNAME = "LOG";
        const string INFONAME = "INFO";
        const string WARNINGNAME = "WRANING";
        const string IMPORTANTLOGNAME = "IMPORTANTLOG";
        const string ERRORNAME = "ERROR";
        const string FATALNAME = "FATAL";
        #endregion 日志等级前缀
        /// <summary>
        /// A null sink leaves both the sink and the mask unchanged. Example: after Start(pool, Log
        /// | Warning | Error), Info("x") gives Info &amp; mask == 0, so nothing is printed.
        /// </summary>
        public static void Start(IDebug debug, DebugLevel logLevel = DebugLevel.Log | DebugLevel.Warning | DebugLevel.Error)
        {
            if (debug != null)
            {
                instance = debug;
                _logLevel = logLevel;
            }
        }

        private static IDebug instance
        {
            get
            {
                // Lazy fallback for when Print runs before Start has set a sink.
                if (m_instance == null)
                {
                    instanceCnt++;
                    m_instance = new Debug();
                }
                return m_instance;
            }

            set
            {
                m_instance = value;
                instanceCnt++;
            }
        }


        public static long timevalue { get { return Interlocked.Read(ref _timevalue); } }

        /// <summary>
        /// A due time of 0 makes the first tick run at once, so timevalue is 1 right after the type
        /// is first used and then rises by one about every 1000 ms.
        /// </summary>
        static Debug()
        {
            timer = new Timer(OnTimer, null, 0, 1000);
        }

        /// <summary>
        /// Fallback sink that writes the finished line to the console and ignores the level.
        /// </summary>
        void IDebug.AddLog(string str, DebugLevel level)
        {
            Console.WriteLine(str);
        }

        static void OnTimer(object sender)
        {
            Interlocked.Increment(ref _timevalue);
        }
        /// <summary>
        /// When a Debug object is finalized and the counter has dropped to zero or below, the
        /// shared timer is disposed and timevalue stops rising.
        /// </summary>
        ~Debug()
        {
            instanceCnt--;
            if (instanceCnt <= 0 && timer != null)
            {
                timer.Dispose();
            }
        }

        #region 简易打印
        public static void Log(object obj)
        {
            Print(obj, DebugLevel.Log);
        }

        public static void Log(string format, params object[] args)
        {
            Print(format, DebugLevel.Log, args);
        }

        public static void Info(object obj)
        {
            Print(obj, DebugLevel.Info);
        }
        public static void Info(string format, params object[] args)
        {
            Print(format, DebugLevel.Info, args);
        }


        public static void Warning(object obj)
        {
            Print(obj, DebugLevel.Warning);
        }

        public static void Warning(string format, params object[] args)
        {
            Print(format, DebugLevel.Warning, args);
        }


        public static void ImportantLog(object obj)
        {
            Print(obj, DebugLevel.ImportantLog);
        }
        public static void ImportantLog(string format, params object[] args)
        {
            Print(format, DebugLevel.ImportantLog, args);
        }
        public static void Error(object obj)
        {
            Print(obj, DebugLevel.Error);
        }

        public static void Error(string format, params object[] args)
        {
            Print(format, DebugLevel.Error, args);
        }

        public static void Fatal(object obj)
        {
            Print(obj, DebugLevel.Fatal);
        }

        public static void Fatal(string format, params object[] args)
        {
            Print(format, DebugLevel.Fatal, args);
        }

        #endregion 简易打印

        private static void setMsg(StringBuilder msg, DebugLevel level)
        {
            // Maps a single level to its prefix; a combined or unknown value gets an empty name,
            // which gives "[]:".
            string GetLevelStr(DebugLevel _level)
            {
                switch (_level)
                {
                    case DebugLevel.Log:
                        return LOGNAME;
                    case DebugLevel.Info:
                        return INFONAME;
                    case DebugLevel.Warning:
                        return WARNINGNAME;
                    case DebugLevel.ImportantLog:
                        return IMPORTANTLOGNAME;
                    case DebugLevel.Error:
                        return ERRORNAME;
                    case DebugLevel.Fatal:
                        return FATALNAME;
                    default:
                        return string.Empty;
                }
            }
            msg.Append("[");
            // The timestamp layout comes from TimeConvert with these separators.
            msg.Append(TimeConvert.TimeToString(DateTime.Now, TimeStyle.MMddhhmmssfff, "-", ":", " "));
            msg.Append("]");

            msg.Append("[");
            msg.Append(GetLevelStr(level));
            msg.Append("]:");
        }

        private static void Print(object obj, DebugLevel level)
        {
            // The check comes before any allocation, so a filtered message costs only one mask
            // test.
            if ((logLevel & level) == 0) return;
            var msg = StringBuilderPool.GetStringBuilder();
            setMsg(msg, level);
            // A null object, or a ToString that returns null, is printed as NULL.
            msg.Append((obj != null ? obj.ToString() : null) ?? "NULL");
            PrintAdd(msg, level);
        }
        private static void Print(string format, DebugLevel level, params object[] args)
        {
            if ((logLevel & level) == 0) return;
            var msg = StringBuilderPool.GetStringBuilder();
            setMsg(msg, level);
            // With no args the format text is appended as is, so braces in it never reach
            // string.Format. With args, a malformed format throws FormatException here.
            if (args.Length != 0)
                msg.Append(string.Format(format, args));
            else
                msg.Append(format);
            PrintAdd(msg, level);
        }

        private static void PrintAdd(StringBuilder msg, DebugLevel level)
        {
            string str = msg.ToString();
            // The string is taken first so the builder can be cleared and pooled after both the
            // sink and the event have used it.
            instance.AddLog(str, level);//调用逻辑函数
            if (logEvent != null)
            {
                logEvent.Invoke(str, level);
            }
            // If the sink or a subscriber throws, this line is skipped and the builder is not
            // returned to the pool.
            StringBuilderPool.PutStringBuilder(msg);
        }

        /// <summary>
        /// Unbounded reuse queue; ConcurrentQueue lets several logging threads take and return
        /// builders without a lock.
        /// </summary>
        private class StringBuilderPool
        {
            static ConcurrentQueue<StringBuilder> builds = new ConcurrentQueue<StringBuilder>();
            public static StringBuilder GetStringBuilder()
            {
                StringBuilder builder = null;
                if (builds.TryDequeue(out builder))
                {
                    return builder;
                }
                else
                {
                    builder = new StringBuilder();
                    return builder;
                }
            }

            public static void PutStringBuilder(StringBuilder build)
            {
                if (build != null)
                {
                    // Cleared before it is queued, so the next caller always starts with an empty
                    // builder.
                    build.Clear();
                    builds.Enqueue(build);
                }
            }

        }


        #region 运行时间检查

        /// <summary>
        /// Running stopwatches, keyed by the string form of a sequence number.
        /// </summary>
        static readonly ConcurrentDictionary<string, Stopwatch> sws = new ConcurrentDictionary<string, Stopwatch>();
        static long runtimeid = 0;
        /// <summary>
        /// Keys come from an atomic counter, so concurrent callers get distinct keys "1", "2" and
        /// so on.
        /// </summary>
        public static string StartTiming()
        {
            var sw = new Stopwatch();
            long key = Interlocked.Increment(ref runtimeid);
            string strKey = key.ToString();
            sws.TryAdd(strKey, sw);
            sw.Start();
            return strKey;
        }
        /// <summary>
        /// Removes the stopwatch, so each key can be read only once; a repeated or unknown key
        /// returns 0. Stopwatches that are never read stay in the dictionary.
        /// </summary>
        public static double GetRunTime(string key)
        {
            Stopwatch outsw;
            if (sws.TryRemove(key, out outsw))
            {
                outsw.Stop();
                return outsw.Elapsed.TotalMilliseconds;
            }
            return 0;
        }
        #endregion 运行时间检查
    }
}
