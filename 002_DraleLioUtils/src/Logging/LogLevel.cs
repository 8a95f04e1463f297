namespace DraleLio.Utils.Logging
{
    /// <summary>
    /// A lower number means more severe: Logger drops a message whose level number is above the
    /// configured MaxLoggingLevel.
    /// </summary>
    public enum LogLevel
    {
        Fatal = 1,
        Error = 2,
        Warning = 3,
        Info = 4,
        Debug = 5,
        Trace = 6
    }
}
