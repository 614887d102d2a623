/*
 * One log entry: an id that orders entries across levels, its level, the finished text and the
 * local creation time; Newtonsoft.Json serializes only the level and the time.
 */
using Newtonsoft.Json;
using System;

namespace JalvaDor.Debug
{
    public struct LogMessage
    {
        [JsonIgnore]
        public ulong logid;
        public DebugLevel logLevel;
        [JsonIgnore]
        public string logstr;
        public DateTime DateTime;

        public LogMessage(ulong logid, DebugLevel logLevel, string logstr)
        {
            this.logid = logid;
            this.logLevel = logLevel;
            this.logstr = logstr;
            this.DateTime = DateTime.Now;
        }

    }
}
