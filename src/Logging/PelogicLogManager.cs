using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;

namespace Pelogic.Logging
{
    /// <summary>
    /// Appends one "time level message" line per enabled message to the log file, and to
    /// System.Diagnostics.Trace when asked. The file is opened for each line only, so log rotation
    /// and other readers never find it locked.
    /// </summary>
    public sealed class PelogicLogManager : IPelogicLogger, IDisposable
    {
        private readonly object _writeLock = new object();
        private readonly PelogicLogOptions _options;
        private PelogicLogLevel _fileOutputLevel;
        private bool _disposed;

        public PelogicLogManager(PelogicLogOptions options)
        {
            _options = options ?? throw new ArgumentNullException(nameof(options));
            _fileOutputLevel = options.FileOutputLevel;

            if (!string.IsNullOrWhiteSpace(options.LogFilePath))
                Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(options.LogFilePath)));
        }

        public bool IsInitialized => !_disposed;

        public void Normal(string message) => Write(PelogicLogLevel.Normal, message);
        public void Info(string message) => Write(PelogicLogLevel.Info, message);
        public void Debug(string message) => Write(PelogicLogLevel.Debug, message);
        public void Error(string message) => Write(PelogicLogLevel.Error, message);
        public void Error(Exception exception, string message) =>
            Write(PelogicLogLevel.Error, message + Environment.NewLine + exception);

        public void UpdateFileOutputLevel(PelogicLogLevel outputLevel) => _fileOutputLevel = outputLevel;

        public bool IsEnabled(PelogicLogLevel level) => !_disposed && level <= _fileOutputLevel;

        public void Dispose()
        {
            lock (_writeLock)
                _disposed = true;
        }

        private void Write(PelogicLogLevel level, string message)
        {
            if (!IsEnabled(level))
                return;

            string line = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff", CultureInfo.InvariantCulture) + " " + level + " " + message;

            // The lock keeps lines from several threads whole and keeps writes from running after
            // Dispose.
            lock (_writeLock)
            {
                if (_disposed)
                    return;

                try
                {
                    if (!string.IsNullOrWhiteSpace(_options.LogFilePath))
                        File.AppendAllText(_options.LogFilePath, line + Environment.NewLine);

                    if (_options.WriteToSystemTrace)
                        Trace.WriteLine(line, _options.ApplicationName);
                }
                catch (Exception)
                {
                    // A failed log write must never break the caller.
                }
            }
        }
    }
}
