// Stand-in for the RFID host server's logging API (Microsoft.SensorServices.Rfid.Utilities):
// only the members the provider calls. The logger writes to the console at a level.
using System;
using Microsoft.SensorServices.Rfid.Management;

namespace Microsoft.SensorServices.Rfid.Utilities
{
    /// <summary>
    /// Logger handed to the provider by the host.
    /// </summary>
    public interface ILogger
    {
        EventLevel CurrentLevel { get; }
        void Info(string format, params object[] args);
        void Verbose(string format, params object[] args);
        void Warning(string format, params object[] args);
        void Error(string format, params object[] args);
        void Fatal(string format, params object[] args);
    }

    /// <summary>
    /// Writes each message at or below its level to the console.
    /// </summary>
    public class ConsoleLogger : ILogger
    {
        public ConsoleLogger(EventLevel level)
        {
            CurrentLevel = level;
        }

        public EventLevel CurrentLevel { get; set; }

        public void Info(string format, params object[] args) { Write(EventLevel.Info, format, args); }
        public void Verbose(string format, params object[] args) { Write(EventLevel.Verbose, format, args); }
        public void Warning(string format, params object[] args) { Write(EventLevel.Warning, format, args); }
        public void Error(string format, params object[] args) { Write(EventLevel.Error, format, args); }
        public void Fatal(string format, params object[] args) { Write(EventLevel.Error, format, args); }

        private void Write(EventLevel level, string format, object[] args)
        {
            if (level > CurrentLevel)
            {
                return;
            }
            string text = format;
            if (args != null && args.Length > 0)
            {
                try
                {
                    text = string.Format(format, args);
                }
                catch (FormatException)
                {
                    text = format + " " + string.Join(" ", args);
                }
            }
            Console.WriteLine("{0:HH:mm:ss.fff} {1,-7} {2}", DateTime.Now, level, text);
        }
    }

    /// <summary>
    /// Process-wide source of the host's logger.
    /// </summary>
    public class LoggerFactory : IDisposable
    {
        private static LoggerFactory factory = new LoggerFactory();
        private ILogger logger = new ConsoleLogger(EventLevel.Warning);

        public static LoggerFactory GetLoggerFactory()
        {
            return factory;
        }

        public ILogger GetLogger()
        {
            return logger;
        }

        /// <summary>
        /// Sets the logger that GetLogger hands out, as the host does at its start.
        /// </summary>
        public void SetLogger(ILogger logger)
        {
            this.logger = logger;
        }

        public void Dispose()
        {
        }
    }
}
