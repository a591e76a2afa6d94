// Stand-in for the outside logging library (NationalInstruments.SystemLink.Logging): only the
// members this project calls, writing to the console.
using System;

namespace NationalInstruments.SystemLink.Logging
{
    public enum LogLevel
    {
        Debug,
        Info,
        Warning,
        Error
    }

    public interface ILogger
    {
        void LogDebug(string message);

        void LogInfo(string message);

        void LogWarning(string message);

        void LogError(string message);
    }

    /// <summary>
    /// Writes each message at or above the given level to the console with its level and time.
    /// </summary>
    public class ConsoleLogger : ILogger
    {
        private readonly LogLevel _level;

        public ConsoleLogger(LogLevel level = LogLevel.Info)
        {
            _level = level;
        }

        public void LogDebug(string message) => Write(LogLevel.Debug, message);

        public void LogInfo(string message) => Write(LogLevel.Info, message);

        public void LogWarning(string message) => Write(LogLevel.Warning, message);

        public void LogError(string message) => Write(LogLevel.Error, message);

        private void Write(LogLevel level, string message)
        {
            if (level >= _level)
            {
                Console.Error.WriteLine($"{DateTime.Now:HH:mm:ss.fff} [{level}] {message}");
            }
        }
    }
}
