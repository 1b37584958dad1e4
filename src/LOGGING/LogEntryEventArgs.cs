/*
 * Carries one log entry's level and message to handlers of Logger.LogEntry; the constructor sets
 * both, and only this class can change them.
 */
using System;

namespace Telvora.Softphone.LOGGING
{
    /// <summary>
    /// One entry raised by Logger.LogEntry.
    /// </summary>
    public class LogEntryEventArgs : EventArgs
    {
        public Level Level { get; private set; }
        public string Message { get; private set; }

        public LogEntryEventArgs(Level level, string message)
        {
            Level = level;
            Message = message;
        }
    }
}
