using System;

namespace JalvaDor.Debug
{
    /// <summary>
    /// Each level is a separate bit, so levels can be combined with |. For example, Error | Fatal
    /// equals 3072.
    /// </summary>
    [Flags]
    public enum DebugLevel
    {
        Log = 4,//日志--系统LOG 不牵扯任何逻辑。
        Info = 32,//常规日志 游戏逻辑记录
        Warning = 64,//提示--这里如果发生了内容可能和预期不符
        ImportantLog = 256,
        Error = 1024,//错误--这里发生了错误内容，如果所有情况正常操作不会发生。
        Fatal = 2048,
    }

    /// <summary>
    /// Sink for log lines, each tagged with a DebugLevel.
    /// </summary>
    public interface IDebug
    {
        void AddLog(string str, DebugLevel level);
    }
}
