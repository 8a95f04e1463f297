/*
 * Level-specific shortcuts for logging: each method first checks that the logger is not null and
 * does nothing if it is, and otherwise ends in a call to ILogger.Log with its own fixed LogLevel.
 * Each level has two overloads. The one taking only an Exception forwards to the message overload
 * of the same level with a null message, so both share one path to Log. The localOnly and
 * maxFrequencyInSecs arguments are passed through unchanged and default to false and 0.
 */
using System;

namespace DraleLio.Utils.Logging
{
    public static class ILoggerExtensions
    {
        #region Trace

        /// <summary>
        /// These are extension methods, so calling logger.LogTrace(...) on a null reference reaches
        /// this check instead of throwing, and callers holding an optional logger need no guard of
        /// their own.
        /// </summary>
        public static void LogTrace(this ILogger logger, string message, Exception exception = null, bool localOnly = false, int maxFrequencyInSecs = 0)
        {
            if (logger != null) logger.Log(LogLevel.Trace, message, exception, localOnly, maxFrequencyInSecs);
        }

        /// <summary>
        /// A call such as logger.LogTrace(ex) binds to this overload, because an Exception argument
        /// does not convert to the string message of the other one; the message then reaches Log as
        /// null.
        /// </summary>
        public static void LogTrace(this ILogger logger, Exception exception, bool localOnly = false, int maxFrequencyInSecs = 0)
        {
            if (logger != null) LogTrace(logger, null, exception, localOnly, maxFrequencyInSecs);
        }

        #endregion Trace


        #region Debug

        /// <summary>
        /// This pair has the same shape as the Trace pair; only the LogLevel passed to Log differs,
        /// so a new level is added by copying a pair and changing that value.
        /// </summary>
        public static void LogDebug(this ILogger logger, string message, Exception exception = null, bool localOnly = false, int maxFrequencyInSecs = 0)
        {
            if (logger != null) logger.Log(LogLevel.Debug, message, exception, localOnly, maxFrequencyInSecs);
        }

        public static void LogDebug(this ILogger logger, Exception exception, bool localOnly = false, int maxFrequencyInSecs = 0)
        {
            if (logger != null) LogDebug(logger, null, exception, localOnly, maxFrequencyInSecs);
        }

        #endregion Debug


        #region Info

        public static void LogInfo(this ILogger logger, string message, Exception exception = null, bool localOnly = false, int maxFrequencyInSecs = 0)
        {
            if (logger != null) logger.Log(LogLevel.Info, message, exception, localOnly, maxFrequencyInSecs);
        }

        public static void LogInfo(this ILogger logger, Exception exception, bool localOnly = false, int maxFrequencyInSecs = 0)
        {
            if (logger != null) LogInfo(logger, null, exception, localOnly, maxFrequencyInSecs);
        }

        #endregion Info


        #region Warning

        public static void LogWarning(this ILogger logger, string message, Exception exception = null, bool localOnly = false, int maxFrequencyInSecs = 0)
        {
            if (logger != null) logger.Log(LogLevel.Warning, message, exception, localOnly, maxFrequencyInSecs);
        }

        public static void LogWarning(this ILogger logger, Exception exception, bool localOnly = false, int maxFrequencyInSecs = 0)
        {
            if (logger != null) LogWarning(logger, null, exception, localOnly, maxFrequencyInSecs);
        }

        #endregion Warning


        #region Error

        public static void LogError(this ILogger logger, string message, Exception exception = null, bool localOnly = false, int maxFrequencyInSecs = 0)
        {
            if (logger != null) logger.Log(LogLevel.Error, message, exception, localOnly, maxFrequencyInSecs);
        }

        public static void LogError(this ILogger logger, Exception exception, bool localOnly = false, int maxFrequencyInSecs = 0)
        {
            if (logger != null) LogError(logger, null, exception, localOnly, maxFrequencyInSecs);
        }

        #endregion Error

        #region Fatal

        /// <summary>
        /// Fatal gets no extra behaviour here: it is forwarded to Log like every other level, and
        /// any special handling is left to the ILogger implementation.
        /// </summary>
        public static void LogFatal(this ILogger logger, string message, Exception exception = null, bool localOnly = false, int maxFrequencyInSecs = 0)
        {
            if (logger != null) logger.Log(LogLevel.Fatal, message, exception, localOnly, maxFrequencyInSecs);
        }

        public static void LogFatal(this ILogger logger, Exception exception, bool localOnly = false, int maxFrequencyInSecs = 0)
        {
            if (logger != null) LogFatal(logger, null, exception, localOnly, maxFrequencyInSecs);
        }

        #endregion Fatal

    }
}
