/*
 * Collects log messages from the application and, as a Serilog sink, from libraries. It filters
 * them against a threshold level and forwards the ones that pass to LogEntry subscribers. Nothing
 * is stored, so a message logged while no one is subscribed is lost.
 */
using Serilog.Core;
using Serilog.Events;

namespace Telvora.Softphone.LOGGING
{
    public class Logger : ILogEventSink
    {
        /// <summary>
        /// Backs the lazily created Instance, which is a separate object from any logger built with
        /// the public constructors.
        /// </summary>
        private static Logger _instance;

        /// <summary>
        /// Threshold used by Add. It stays Failure unless the second constructor or the Level
        /// setter changes it.
        /// </summary>
        private Level _level = Level.Failure;

        public delegate void LogEntryEventHandler(object sender, LogEntryEventArgs e);
        public event LogEntryEventHandler LogEntry;

        public Logger()
        {
        }

        public Logger(Level level)
        {
            _level = level;
        }

        public static Logger Instance
        {
            get
            {
                if (_instance == null)
                {
                    _instance = new Logger();
                }

                return _instance;
            }
        }

        public Level Level
        {
            get
            {
                return _level;
            }
            set
            {
                _level = value;
            }
        }

        public void Add(object sender, Level level, string msg)
        {            
            if (LogEntry != null)
            {
                // An entry passes when its level compares less than or equal to the threshold.
                if (level <= _level)
                {
                    LogEntry(sender, new LogEntryEventArgs(level, msg));
                }
            }
        }

        /// <summary>
        /// Joins the two texts with a colon and a space, e.g. "Connect" and "timeout" give
        /// "Connect: timeout".
        /// </summary>
        public void Add(object sender, Level level, string msg, string msg1)
        {            
            Add(sender, level, msg + ": " + msg1);
        }

        /// <summary>
        /// Serilog calls this for each event. Warning becomes Failure, Information becomes Release,
        /// and any unlisted level such as Fatal becomes Error; the entry is then tagged with sender
        /// "DLL".
        /// </summary>
        public void Emit(LogEvent logEvent)
        {
            Level level;
            switch (logEvent.Level)
            {
                case LogEventLevel.Error: level = Level.Error; break;
                case LogEventLevel.Warning: level = Level.Failure; break;
                case LogEventLevel.Debug: level = Level.Debug; break;
                case LogEventLevel.Verbose: level = Level.All; break;
                case LogEventLevel.Information: level = Level.Release; break;
                default: level = Level.Error; break;
            }

            Add("DLL", level, logEvent.RenderMessage());
        }
    }
}
