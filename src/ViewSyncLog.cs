/*
 * Static logging facade that holds the one current IPelogicLogger and lets it be swapped at
 * runtime. It starts with the null logger. Initialize installs a PelogicLogManager built from
 * options and disposes the logger it replaces. Shutdown puts the null logger back and disposes the
 * old one. The forwarding methods resolve Current on each call, so they always write to whatever
 * logger is installed at that moment.
 */
using Pelogic.Logging;
using System;

namespace ViewSync
{
    /// <summary>
    /// ViewSync logging bridge.
    ///
    /// Gives a global/static access point to the current logger, which can be
    /// swapped at runtime.
    /// </summary>
    internal static class ViewSyncLog
    {
        /// <summary>
        /// Guards every read and swap of _logger.
        /// </summary>
        private static readonly object SyncRoot = new();
        private static IPelogicLogger _logger = NullPelogicLogger.Instance;

        public static IPelogicLogger Current
        {
            get
            {
                // Falls back to the null logger so callers never receive null.
                lock (SyncRoot)
                    return _logger ?? NullPelogicLogger.Instance;
            }
        }

        public static bool IsInitialized => Current.IsInitialized;

        public static void Initialize(PelogicLogOptions options)
        {
            if (options == null)
                throw new ArgumentNullException(nameof(options));

            // The new logger is built before taking the lock, so construction does not run while
            // the lock is held.
            var newLogger = new PelogicLogManager(options);

            lock (SyncRoot)
            {
                IPelogicLogger? oldLogger = _logger;
                _logger = newLogger;

                // The shared null-logger instance is skipped, so it is never disposed here.
                if (oldLogger is IDisposable disposable && !ReferenceEquals(oldLogger, NullPelogicLogger.Instance))
                {
                    try
                    {
                        disposable.Dispose();
                    }
                    catch
                    {
                        // Logging shutdown must never break add-in startup.
                    }
                }
            }
        }

        public static void Shutdown()
        {
            lock (SyncRoot)
            {
                IPelogicLogger? oldLogger = _logger;
                // The null logger is installed before the old one is disposed, so later log calls
                // go to it.
                _logger = NullPelogicLogger.Instance;

                if (oldLogger is IDisposable disposable)
                {
                    try
                    {
                        disposable.Dispose();
                    }
                    catch
                    {
                        // Logging shutdown must never break add-in unload.
                    }
                }
            }
        }

        /// <summary>
        /// Each forwarder reads Current on every call, so a swap by Initialize or Shutdown takes
        /// effect on the next message.
        /// </summary>
        public static void Normal(string message) => Current.Normal(message);
        public static void Info(string message) => Current.Info(message);
        public static void Debug(string message) => Current.Debug(message);
        public static void Error(string message) => Current.Error(message);
        public static void Error(Exception exception, string message) => Current.Error(exception, message);

        public static void UpdateFileOutputLevel(PelogicLogLevel outputLevel) =>
            Current.UpdateFileOutputLevel(outputLevel);

        public static bool IsEnabled(PelogicLogLevel level) => Current.IsEnabled(level);
    }
}
