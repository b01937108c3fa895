using System;
using System.Diagnostics;
using System.IO;
using System.Text;

namespace MeltaFen.RimageBridge.Logging
{
    /// <summary>
    /// Simple timestamped log file sink that also mirrors every line to the console.
    /// </summary>
    public sealed class FileLogger : ILogger, IDisposable
    {
        private readonly StreamWriter _writer;
        public string LogFilePath { get; }

        /// <summary>
        /// Creates a per-process, per-timestamp log file under <paramref name="logDirectory"/>
        /// (e.g. <c>MeltaFen.Rimage_20260704_132501_123_17420.log</c>).
        /// Millisecond precision plus the process id keeps file names unique when several
        /// instances start close together.
        /// </summary>
        public FileLogger(string logDirectory)
        {
            Directory.CreateDirectory(logDirectory);
            // The process id keeps names apart when two instances start within the same
            // millisecond.
            int pid = Process.GetCurrentProcess().Id;
            string name = string.Format(
                "MeltaFen.Rimage_{0:yyyyMMdd_HHmmss_fff}_{1}.log", DateTime.Now, pid);
            LogFilePath = Path.Combine(logDirectory, name);
            // AutoFlush writes every line straight to disk, so log lines survive a crash.
            _writer = new StreamWriter(LogFilePath, true, Encoding.UTF8) { AutoFlush = true, };
        }

        public void Debug(string message) => Write("DEBUG", message);

        public void Info(string message) => Write("INFO ", message);

        public void Warn(string message) => Write("WARN ", message);

        public void Error(string message) => Write("ERROR", message);

        private void Write(string level, string message)
        {
            string line = string.Format(
                "{0:yyyy-MM-dd HH:mm:ss.fff} [{1}] {2}",
                DateTime.Now, level, message);
            // One lock keeps the console and file lines in the same order when several threads log
            // at once.
            lock (_sync)
            {
                Console.WriteLine(line);
                _writer.WriteLine(line);
            }
        }

        private readonly object _sync = new object();

        public void Dispose()
        {
            // Disposing under the same lock prevents a write from racing the close; any call after
            // Dispose fails.
            lock (_sync)
            {
                _writer?.Flush();
                _writer?.Dispose();
            }
        }
    }
}
