using System;

namespace Pelogic.Logging
{
    /// <summary>
    /// Stands in before logging starts and after it stops: it writes nothing. It is shared, so it
    /// holds no state and is not disposable.
    /// </summary>
    public sealed class NullPelogicLogger : IPelogicLogger
    {
        public static NullPelogicLogger Instance { get; } = new NullPelogicLogger();

        private NullPelogicLogger()
        {
        }

        public bool IsInitialized => false;

        public void Normal(string message) { }
        public void Info(string message) { }
        public void Debug(string message) { }
        public void Error(string message) { }
        public void Error(Exception exception, string message) { }

        public void UpdateFileOutputLevel(PelogicLogLevel outputLevel) { }

        public bool IsEnabled(PelogicLogLevel level) => false;
    }
}
