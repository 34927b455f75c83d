/*
 * Checks that the logger creates its folder when started, writes only messages at or above the
 * configured file level, and drops anything sent after shutdown. Each test instance gets its own
 * temporary folder, which Dispose removes.
 */
using System;
using System.IO;
using Pelogic.Logging;
using Xunit;

namespace ViewSync.Tests
{
    public class LoggingTests : IDisposable
    {
        /// <summary>
        /// A fresh GUID per instance keeps test runs from sharing a folder or a log file.
        /// </summary>
        private readonly string _dir = Path.Combine(Path.GetTempPath(), "vs-log-" + Guid.NewGuid().ToString("N"));

        public void Dispose()
        {
            // Shutting the logger down here covers a test that fails before its own Shutdown call;
            // after a passing test this is a second call.
            ViewSyncLog.Shutdown();
            if (Directory.Exists(_dir))
            {
                Directory.Delete(_dir, true);
            }
        }

        [Fact]
        public void EnabledLevelsReachTheFileAndMoreVerboseOnesDoNot()
        {
            // The folder does not exist yet: starting the logger creates it.
            string logFile = Path.Combine(_dir, "Logs", "ViewSync.log");
            ViewSyncLog.Initialize(new PelogicLogOptions { ApplicationName = "ViewSync", LogFilePath = logFile, FileOutputLevel = PelogicLogLevel.Normal });

            ViewSyncLog.Error("[ViewSync][Test] error line");
            ViewSyncLog.Normal("[ViewSync][Test] normal line");
            ViewSyncLog.Info("[ViewSync][Test] info line");
            ViewSyncLog.Debug("[ViewSync][Test] debug line");
            ViewSyncLog.Shutdown();
            ViewSyncLog.Normal("[ViewSync][Test] after shutdown");

            // With FileOutputLevel Normal, Error and Normal lines are written and Info and Debug
            // are filtered out; each written line has the level name before the message.
            string text = File.ReadAllText(logFile);
            Assert.Contains("Error [ViewSync][Test] error line", text);
            Assert.Contains("Normal [ViewSync][Test] normal line", text);
            Assert.DoesNotContain("info line", text);
            Assert.DoesNotContain("debug line", text);
            Assert.DoesNotContain("after shutdown", text);
        }
    }
}
