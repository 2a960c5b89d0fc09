namespace SWriter
{
    /// <summary>
    /// Log levels; callers pass (int)LogLevel.Info to AppendLog as its targetWin, the main log.
    /// </summary>
    class SQLog
    {
        public enum LogLevel
        {
            Info = 0
        }
    }

    /// <summary>
    /// AppendLog takes an int window number, so the mode is a constant.
    /// </summary>
    static class AppendLogMode
    {
        public const int Default = 0;
    }
}
