using System;
using System.IO;

namespace RainDropConnectClient.Services
{
    /// <summary>
    /// Writes the client's log, one file a day in the RainDropConnect folder under the user's local
    /// application data. Each call is one line with a timestamp and its kind, flushed at once.
    /// </summary>
    public class LoggingService : IDisposable
    {
        private readonly string _logFolder;
        private StreamWriter? _writer;
        private DateTime _writerDay;

        public LoggingService()
        {
            _logFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "RainDropConnect");
            Directory.CreateDirectory(_logFolder);
        }

        public void LogInfo(string message)
        {
            Write("INFO", message);
        }

        public void LogWarning(string message)
        {
            Write("WARNING", message);
        }

        public void LogError(string message)
        {
            Write("ERROR", message);
        }

        public void LogError(string message, Exception exception)
        {
            Write("ERROR", $"{message}: {exception}");
        }

        public void LogUiEvent(string eventName)
        {
            Write("UI", eventName);
        }

        public void LogUiEvent(string eventName, string details)
        {
            Write("UI", $"{eventName} - {details}");
        }

        public void LogTimerEvent(string eventName, int secondsLeft)
        {
            Write("TIMER", $"{eventName} ({secondsLeft}s left)");
        }

        public void Dispose()
        {
            _writer?.Dispose();
            _writer = null;
        }

        /// <summary>
        /// The file is opened on the first line of each day, so a client left running past
        /// midnight goes on in the new day's file.
        /// </summary>
        private void Write(string kind, string message)
        {
            var now = DateTime.Now;
            if (_writer == null || now.Date != _writerDay)
            {
                _writer?.Dispose();
                _writerDay = now.Date;
                _writer = new StreamWriter(Path.Combine(_logFolder, $"RainDropConnect-{now:yyyy-MM-dd}.log"), append: true) { AutoFlush = true };
            }
            _writer.WriteLine($"{now:yyyy-MM-dd HH:mm:ss.fff} [{kind}] {message}");
        }
    }
}
