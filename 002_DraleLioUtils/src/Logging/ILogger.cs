/*
 * A logger tied to a channel and directory; Log needs only level and message, the other arguments
 * defaulting to null, false and 0.
 */
using System;

namespace DraleLio.Utils.Logging
{
    public interface ILogger
    {
        string Channel { get; }
        string Directory { get; }
        bool CentralLoggingDisabled { get; set; }

        void Log(LogLevel level, string message, Exception ex = null, bool localOnly = false, int maxFrequencyInSecs = 0);
        void Flush();
        void SetEntity(string entity);
    }
}
