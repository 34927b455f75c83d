/*
 * Common logging surface: leveled message methods, an exception overload, a file level that can be
 * changed at run time, and IsEnabled to test a level.
 */
using System;

namespace Pelogic.Logging
{
    public interface IPelogicLogger
    {
        bool IsInitialized { get; }

        void Normal(string message);
        void Info(string message);
        void Debug(string message);
        void Error(string message);
        void Error(Exception exception, string message);

        void UpdateFileOutputLevel(PelogicLogLevel outputLevel);

        bool IsEnabled(PelogicLogLevel level);
    }
}
