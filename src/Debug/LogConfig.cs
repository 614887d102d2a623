/*
 * Settings read by LogPool.Start: how many days to keep log files, per-level in-memory cache
 * limits, the level mask Debug prints and the narrower mask written to file.
 */
namespace JalvaDor.Debug
{
    public class LogConfig
    {
        public int remainDays { get; set; } = 7;

        /// <summary>
        /// 普通日志最大缓存条数
        /// </summary>
        public int logCacheCount = 1000;
        public int InfoCacheCount = 800;
        public int warningCacheCount = 500;
        public int ImportantLogCacheCount = 300;
        public int errorCacheCount = 100;
        public int FatalCacheCount = 1000;


        public DebugLevel logLevel = DebugLevel.Info | DebugLevel.Warning | DebugLevel.ImportantLog | DebugLevel.Error | DebugLevel.Fatal; 
        public DebugLevel saveLevel = DebugLevel.ImportantLog | DebugLevel.Error | DebugLevel.Fatal;//持久化备存的日志等级

    }


}
