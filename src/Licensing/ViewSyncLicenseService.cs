/*
 * Holds process-wide licensing state for the add-in in static fields, set under a lock. Initialize
 * must run first: it creates the license manager once, builds trial options, reloads the license
 * and loads or creates the local trial record, and RefreshLicenseState repeats the reload and
 * trial load later. ApplyRuntimeState then pushes the computed tier (paid, trial or free) into the
 * add-in's static feature flags and switches off Pro-only sync features for free users.
 * ApplyRestrictionsForTier does the same to a settings object.
 */
using System;
using Solletro.Licensing;

namespace ViewSync.Licensing
{
    internal static class ViewSyncLicenseService
    {
        private static readonly object SyncRoot = new object();

        private static ILicenseManager _licenseManager;
        /// <summary>
        /// Starts as Disabled so the tier properties can answer before initialization.
        /// </summary>
        private static LocalTrialStatus _trialStatus =
            LocalTrialStatus.Disabled;
        private static SolletroLicenseManagerOptions _trialOptions;
        private static bool _isInitialized;

        public static ILicenseManager LicenseManager
        {
            get
            {
                EnsureInitialized();
                return _licenseManager;
            }
        }

        /// <summary>
        /// Reads the field directly without EnsureInitialized, so it reports false before
        /// Initialize instead of throwing.
        /// </summary>
        public static bool IsPaidPro
        {
            get { return _licenseManager != null && _licenseManager.IsPro; }
        }

        public static bool IsTrialActive
        {
            get { return TrialStatus.IsActive; }
        }

        public static bool IsTrialExpired
        {
            get { return TrialStatus.IsExpired; }
        }

        public static bool IsPro
        {
            // A running trial unlocks the same features as a paid licence.
            get { return IsPaidPro || IsTrialActive; }
        }

        public static LocalTrialStatus TrialStatus
        {
            get
            {
                // When a trial record exists, the snapshot is rebuilt on every read from its
                // first-run time and length against the current UTC time, so expiry shows up
                // without a reload.
                var status = _trialStatus ?? LocalTrialStatus.Disabled;
                return status.HasRecord
                    ? LocalTrialService.BuildStatusSnapshot(status.FirstRunUtc, status.TrialLengthDays, DateTime.UtcNow)
                    : status;
            }
        }

        public static string CurrentTierTag
        {
            // Paid takes precedence over an active trial; for example, a paid user still inside
            // the trial window reports PRO.
            get { return IsPaidPro ? "PRO" : IsTrialActive ? "TRIAL" : "FREE"; }
        }

        public static string ProductDisplayName
        {
            get { return _licenseManager != null ? _licenseManager.ProductDisplayName : string.Empty; }
        }

        public static string CheckoutUrl
        {
            get { return _licenseManager != null ? _licenseManager.CheckoutUrl : string.Empty; }
        }

        public static void Initialize(SolletroLicenseManagerOptions options)
        {
            if (options == null)
                throw new ArgumentNullException("options");

            ViewSyncLog.Normal(
                "ViewSync license service initialization requested. AppName=" + (options.ApplicationName ?? string.Empty) + ", CompanyName=" + (options.CompanyName ?? string.Empty) + ", ProductDisplayName=" + (options.ProductDisplayName ?? string.Empty) + ", StorageDirectoryPath=" + (options.StorageDirectoryPath ?? string.Empty) + ", StorageFileName=" + (options.StorageFileName ?? string.Empty));

            lock (SyncRoot)
            {
                // The manager is created only on the first call; later calls keep it with its
                // original options but still rebuild the trial options and reload.
                if (_licenseManager == null)
                {
                    _licenseManager = new SolletroLicenseManager(options);
                }

                _trialOptions = CreateTrialOptions(options);
                _licenseManager.ReloadLicense();
                _trialStatus = LocalTrialService.LoadOrCreateStatus(_trialOptions);
                _isInitialized = true;
            }

            ViewSyncLog.Normal(
                "ViewSync license service initialized. CurrentTier=" + CurrentTierTag + ", TrialDaysElapsed=" + TrialStatus.DaysElapsed + ", TrialDaysRemaining=" + TrialStatus.DaysRemaining + ", TrialExpiryUtc=" + (TrialStatus.ExpiryUtc == DateTime.MinValue ? "<none>" : TrialStatus.ExpiryUtc.ToString("o")));
            // Runs outside the lock, after the state fields are set, so the flags reflect the
            // freshly loaded tier.
            ApplyRuntimeState();
        }

        public static void RefreshLicenseState()
        {
            EnsureInitialized();
            ViewSyncLog.Normal("Refreshing ViewSync license state.");
            _licenseManager.ReloadLicense();
            _trialStatus = LocalTrialService.LoadOrCreateStatus(_trialOptions);
            ApplyRuntimeState();
            ViewSyncLog.Normal(
                "License state refresh complete. CurrentTier=" + CurrentTierTag + ", TrialDaysElapsed=" + TrialStatus.DaysElapsed + ", TrialDaysRemaining=" + TrialStatus.DaysRemaining + ", TrialExpiryUtc=" + (TrialStatus.ExpiryUtc == DateTime.MinValue ? "<none>" : TrialStatus.ExpiryUtc.ToString("o")));
        }

        public static void ApplyRuntimeState()
        {
            // ArrangeViews follows the tier both ways, while the restrictions below only ever
            // switch features off.
            ViewSync.ArrangeViews = IsPro;
            ApplyRestrictionsToRuntimeFlags();
            ViewSync.RefreshLiveSectionButtonStates();
        }

        public static void ApplyRestrictionsForTier(ViewSyncSettingsStorage appSettings)
        {
            // Pro users keep whatever is in the settings; null settings are ignored.
            if (appSettings == null || IsPro)
                return;

            appSettings.SyncingPlanViews = false;
            appSettings.SyncingElevationViews = false;
            appSettings.SyncingElevationsWithPlans = false;
            appSettings.DoNotChange3DVerticalExtents = false;
            appSettings.SyncLive2Dsetting = false;
            appSettings.SyncSectionBox3D = false;
        }

        public static void ApplyRestrictionsToRuntimeFlags()
        {
            if (IsPro)
                return;

            ViewSync.SyncingPlanViews = false;
            ViewSync.SyncingElevationViews = false;
            ViewSync.SyncingElevationsWithPlan = false;
            ViewSync.DoNotChange3DVerticalExtents = false;
            ViewSync.Live2DSection = false;
            ViewSync.Live3DSectionBox = false;
            // Live sync itself is also stopped here, which has no counterpart in
            // ApplyRestrictionsForTier.
            ViewSync.CmdLiveSync = false;
        }

        private static void EnsureInitialized()
        {
            if (_isInitialized)
                return;

            throw new InvalidOperationException("ViewSync licensing is not initialized.");
        }

        private static SolletroLicenseManagerOptions CreateTrialOptions(SolletroLicenseManagerOptions options)
        {
            // Only identity and trial fields are copied; the storage directory and file name are
            // not carried over, and a missing logger falls back to the add-in's current log.
            return new SolletroLicenseManagerOptions
            {
                ApplicationName = options.ApplicationName,
                CompanyName = options.CompanyName,
                ProductId = options.ProductId,
                ProductDisplayName = options.ProductDisplayName,
                LocalTrialDurationDays = options.LocalTrialDurationDays,
                LocalTrialStorageScope = options.LocalTrialStorageScope,
                Logger = options.Logger ?? ViewSyncLog.Current
            };
        }
    }
}
