using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;
using LicenseServer;
using Solletro.Licensing;
using ViewSync.Licensing;
using Xunit;

namespace ViewSync.Tests
{
    [CollectionDefinition("Licensing")]
    public class LicensingCollection : ICollectionFixture<LicensingFixture>
    {
    }

    /// <summary>
    /// ViewSyncLicenseService creates its manager once per process, so every Initialize in the run
    /// names this one refusing server and key folder. Each test gets its own local application data
    /// (Mono reads it from XDG_DATA_HOME), where the trial record lives.
    /// </summary>
    public sealed class LicensingFixture : IDisposable
    {
        private readonly RefusingLicenseServer _server;
        private readonly string _keyDir = Path.Combine(Path.GetTempPath(), "vs-key-" + Guid.NewGuid().ToString("N"));
        private readonly string _savedDataHome = Environment.GetEnvironmentVariable("XDG_DATA_HOME");

        public LicensingFixture()
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            _server = new RefusingLicenseServer(port);
            _server.Start();
        }

        public string DataHome { get; private set; }
        public string KeyFile => Path.Combine(_keyDir, "license.dat");
        public string TrialRecord => Path.Combine(DataHome, "Solletro", "ViewSync", "ViewSync.LocalTrial.v1.trial");

        public void BeginTest()
        {
            DataHome = Path.Combine(Path.GetTempPath(), "vs-data-" + Guid.NewGuid().ToString("N"));
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", DataHome);
        }

        /// <summary>Leaves the service FREE for the tests that follow, then removes the test's files.</summary>
        public void EndTest()
        {
            Initialize(0);
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", _savedDataHome);
            foreach (string dir in new[] { DataHome, _keyDir }.Where(Directory.Exists))
            {
                Directory.Delete(dir, true);
            }
        }

        /// <summary>The options as ViewSync.CreateSolletroLicenseOptions builds them, on this run's server and key folder.</summary>
        public void Initialize(int trialDays)
        {
            var options = new SolletroLicenseManagerOptions
            {
                ApplicationName = "ViewSync", CompanyName = "Solletro", AccountId = "test-account", ProductId = "viewsync-pro",
                ProductDisplayName = "Solletro ViewSync 2.0", ApiBaseUrl = _server.ApiBaseUrl, StorageDirectoryPath = _keyDir, StorageFileName = "license.dat",
                LocalTrialDurationDays = trialDays, LocalTrialStorageScope = "ViewSync.LocalTrial.v1", Logger = ViewSyncLog.Current
            };
            try
            {
                ViewSyncLicenseService.Initialize(options);
            }
            catch (Exception exception) when ((exception is BadImageFormatException || exception is TypeLoadException) && exception.Message.Contains("PresentationCore"))
            {
                // Its last step, ApplyRuntimeState, names class ViewSync, which cannot load without WPF (Mono reports a
                // BadImageFormatException); the licence and trial state are set by then.
            }
        }

        public void Dispose()
        {
            _server.Dispose();
        }
    }

    [Collection("Licensing")]
    public class LicensingTests : IDisposable
    {
        private readonly LicensingFixture _licensing;

        public LicensingTests(LicensingFixture licensing)
        {
            _licensing = licensing;
            licensing.BeginTest();
        }

        public void Dispose()
        {
            _licensing.EndTest();
        }

        [Fact]
        public void NewUserIsInA30DayTrialThatTheNextStartKeeps()
        {
            _licensing.Initialize(30);

            LocalTrialStatus trial = ViewSyncLicenseService.TrialStatus;
            Assert.Equal("TRIAL", ViewSyncLicenseService.CurrentTierTag);
            Assert.True(ViewSyncLicenseService.IsPro);
            Assert.Equal(30, trial.DaysRemaining);
            Assert.Equal(TimeSpan.FromDays(30), trial.ExpiryUtc - trial.FirstRunUtc);
            Assert.True(File.Exists(_licensing.TrialRecord));

            // The next start reads the first run back instead of starting the trial again.
            _licensing.Initialize(30);
            Assert.Equal(trial.FirstRunUtc, ViewSyncLicenseService.TrialStatus.FirstRunUtc);
        }

        [Fact]
        public void FreeOnceTheTrialIsOverOrItsRecordIsAlteredOrLiesInTheFuture()
        {
            DateTime now = DateTime.UtcNow;
            LocalTrialStatus old = LocalTrialService.BuildStatusSnapshot(now.AddDays(-31), 30, now);
            Assert.False(old.IsActive);
            Assert.True(old.IsExpired);
            Assert.Equal(0, old.DaysRemaining);
            // A clock set back does not open the trial.
            Assert.False(LocalTrialService.BuildStatusSnapshot(now.AddDays(1), 30, now).IsActive);

            _licensing.Initialize(0);
            Assert.Equal("FREE", ViewSyncLicenseService.CurrentTierTag);
            Assert.False(ViewSyncLicenseService.IsPro);
            Assert.True(ViewSyncLicenseService.IsTrialExpired);

            // An altered record grants no trial, not a fresh one.
            File.WriteAllText(_licensing.TrialRecord, "altered");
            _licensing.Initialize(30);
            Assert.Equal("FREE", ViewSyncLicenseService.CurrentTierTag);
            Assert.False(ViewSyncLicenseService.TrialStatus.HasRecord);
        }

        [Fact]
        public async Task NoProWithoutAKeyTheServerAccepts()
        {
            _licensing.Initialize(0);

            // A refused key is answered with the server's reason and not stored.
            LicenseOperationResult result = await ViewSyncLicenseService.LicenseManager.ActivateLicenseAsync(" ABCD-EFGH-1234 ");
            Assert.False(result.IsSuccess);
            Assert.StartsWith("The license server refused the key: key ending '1234' is not a valid license for product 'viewsync-pro' in account 'test-account'", result.Message);
            Assert.EndsWith("(NOT_FOUND).", result.Message);
            Assert.False(File.Exists(_licensing.KeyFile));
            Assert.False(ViewSyncLicenseService.IsPaidPro);

            // A key written by hand is checked with the server again when the licence is reloaded.
            Directory.CreateDirectory(Path.GetDirectoryName(_licensing.KeyFile));
            File.WriteAllText(_licensing.KeyFile, "HAND-WRITTEN-KEY");
            _licensing.Initialize(0);
            Assert.False(ViewSyncLicenseService.IsPro);
            Assert.Equal("FREE", ViewSyncLicenseService.CurrentTierTag);

            Assert.True(ViewSyncLicenseService.LicenseManager.DeactivateLicense().IsSuccess);
            Assert.False(File.Exists(_licensing.KeyFile));
        }
    }
}
