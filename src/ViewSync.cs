/*
 * Runs as a Revit external application that wires up the add-in, builds its ribbon, and keeps a
 * set of static flags that the rest of the add-in reads. OnStartup subscribes to view-activation
 * and document-open events, creates the external event, starts file logging with numbered log
 * rotation, and initialises licensing from environment-variable overrides. It then builds two
 * ribbon panels and stores every button and its normal and active icons in static fields so text,
 * images and enabled state can be changed later. Settings are loaded globally at startup, again
 * per document when one opens or the user switches documents, and copied into the static fields by
 * SetAppSettings. The order matters: SetAppSettings dereferences the ribbon items and thisApp, so
 * it only works after SetupRibbon has built the buttons. OnShutdown unsubscribes the handlers,
 * saves the sync flag, zoom locks and language, and closes the log.
 */
#region Namespaces
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using System.Reflection;
using Autodesk.Revit.DB.Events;
using Autodesk.Revit.ApplicationServices;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Events;
using System.IO;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows;
using Autodesk.Revit.DB;
using System.Xml.Serialization;
using Color = System.Windows.Media.Color;
using Point = System.Windows.Point;
#endregion

namespace ViewSync
{
    /// <summary>
    /// Revit creates a single instance of this class and calls OnStartup when loading the add-in
    /// and OnShutdown when closing; the instance is published through thisApp so static code can
    /// reach instance members such as SetAppSettings and ModifyRibbonOnLanguageChange.
    /// </summary>
    [Autodesk.Revit.Attributes.TransactionAttribute(Autodesk.Revit.Attributes.TransactionMode.Manual)]
    [Autodesk.Revit.Attributes.RegenerationAttribute(Autodesk.Revit.Attributes.RegenerationOption.Manual)]
    class ViewSync : IExternalApplication
    {
        /// <summary>
        /// Assigned in SetupRibbon only after every ribbon button exists, because SetAppLanguage
        /// calls thisApp.ModifyRibbonOnLanguageChange, which writes to those buttons; it is null
        /// until then.
        /// </summary>
        internal static ViewSync thisApp = null;

        /// <summary>
        /// Read by the Syncing field initializer below. Static initializers run in textual order,
        /// so Syncing starts with this value, which is false, until SetAppSettings overwrites it
        /// from stored settings.
        /// </summary>
        public static bool bInHouseMode = false;

        private const string TAB_NAME = "ViewSync";
        /// <summary>
        /// Used for several purposes: the tab that holds the Live Sections panel, the default
        /// licence application name, and the folder name under local application data for both
        /// licence storage and the logs folder.
        /// </summary>
        public const string VIEWSYNC_APP_NAME = "ViewSync";
        private const string LIVE_SECTIONS_PANEL_NAME = "Live Sections";
        /// <summary>
        /// Licence defaults. Each one is used only when its environment variable is missing or
        /// whitespace; see ReadLicenseConfigurationValue and ReadLicenseConfigurationInt.
        /// </summary>
        private const string LicenseDefaultCompanyName = "Solletro";
        private const string LicenseDefaultProductDisplayName = "Solletro ViewSync 2.0";
        private const string LicenseDefaultStorageFileName = "license.dat";
        private const string LicenseDefaultKeygenAccountId = "<KEYGEN_ACCOUNT_ID>";
        private const string LicenseDefaultKeygenProductToken = "<KEYGEN_PRODUCT_TOKEN>";
        private const string LicenseDefaultKeygenProductId = "<KEYGEN_PRODUCT_ID>";
        private const string LicenseDefaultFastSpringProductId = "<FASTSPRING_PRODUCT_ID>";
        /// <summary>
        /// Also returned by ResolvePurchaseCheckoutUrl whenever the licence service reports a blank
        /// checkout URL.
        /// </summary>
        private const string LicenseDefaultFastSpringCheckoutUrl = "https://store.vendor.example/viewsync-2-0";
        /// <summary>
        /// Default trial length. An environment override is parsed as an integer and clamped at
        /// zero, so a negative value becomes a zero-day trial.
        /// </summary>
        private const int LicenseDefaultLocalTrialDurationDays = 30;
        private const string LicenseDefaultLocalTrialStorageScope = "ViewSync.LocalTrial.v1";
        private const string ViewSyncDataDirectoryName = "ViewSync";
        /// <summary>
        /// Name of the subfolder under the application data folder that holds the active log file
        /// and its numbered archives.
        /// </summary>
        private const string ViewSyncLogDirectoryName = "logs";
        /// <summary>
        /// The number of numbered archives RotateLogFilesOnStartup keeps. The archive with suffix
        /// .1 is the most recent previous session and .5 is the oldest; on the next rotation .5 is
        /// deleted.
        /// </summary>
        private const int ViewSyncRetainedStartupLogCount = 5;
        /// <summary>
        /// Internal so other code can open the help page. It is also the contextual-help target of
        /// the Help button built in BuildHelpPushButtonData.
        /// </summary>
        internal const string ViewSyncHelpWebsiteUrl = "https://www.vendor.example/software/ViewSyncHelp.html";
        private const string ViewSyncFallbackPurchaseUrl = "https://store.vendor.example/viewsync-2-0";

        // SyncSettings
        public static bool Syncing = bInHouseMode;
        /// <summary>
        /// These sync flags are copies of stored settings. SetAppSettings overwrites them at
        /// startup, when a document opens, and when the user switches between documents, so readers
        /// elsewhere always see the values from the most recent load.
        /// </summary>
        public static bool Syncing3DViews = false;
        /// <summary>
        /// SetAppSettings always sets this to 2, whatever is stored in the settings.
        /// </summary>
        public static int SectionDelay = 0;
        public static int SectionCount = 0;
        public static bool SyncingPlanViews = false;
        public static bool SyncingElevationsWithPlan = false;
        public static bool Syncing3DWithPlan = false;
        public static bool SyncingElevationViews = false;
        public static bool MaintainPlanViewZValue = false;
        public static bool DoNotSyncViewsOnSheets = false;
        // Live sections
        public static bool Live3DSectionBox = false;
        /// <summary>
        /// SetAppSettings copies this from SyncLive2Dsetting. RefreshLiveSectionButtonStates uses
        /// it to choose the active icon for the 2D button and to decide whether the 2D lock button
        /// is enabled.
        /// </summary>
        public static bool Live2DSection = false;
        /// <summary>
        /// The three live view names are computed by LiveSectionViewService inside SetAppSettings;
        /// they are not read from stored settings.
        /// </summary>
        public static string Live2DNSName;
        public static string Live2DEWName;
        /// <summary>
        /// Copied from settings together with Live2DBottomPercent each time SetAppSettings runs;
        /// this code applies no range check to either value.
        /// </summary>
        public static double Live2DTopPercent = 0.0;
        public static double Live2DBottomPercent = 0.0;
        public static string Live3DSectionName;
        public static ViewSyncZoomLevel Live3DLiveZoomLevel;
        public static bool Live3DLiveZoomFit;
        public static bool Live3DManuallySetCrop = false;
        /// <summary>
        /// The two zoom-lock flags are saved back to the global settings in OnShutdown. A lock only
        /// counts as active on the ribbon while its live mode is on.
        /// </summary>
        public static bool Live2DZoomLock = false;
        public static bool Live3DZoomLock = false;

        // others
        public static bool CmdLiveSync = false;
        public static bool ArrangeViews = false;
        /// <summary>
        /// SetAppSettings replaces this with a fresh list of exactly two zero points, so readers
        /// can index [0] and [1] after any settings load.
        /// </summary>
        public static IList<XYZ> OldZoomCorners;
        /// <summary>
        /// Copied from settings and passed to TextLibrary.SetLanguage by SetAppLanguage; OnShutdown
        /// saves TextLibrary.SelectedLanguage rather than this field.
        /// </summary>
        public static UI.ViewSyncLanguage SavedLanguage;
        /// <summary>
        /// OnStartup sets this to five less than the length of appPath, and contentsPath is appPath
        /// with its last five characters removed; for a 20-character appPath, removePos is 15 and
        /// the first 15 characters are kept.
        /// </summary>
        private int removePos;
        /// <summary>
        /// Unused except for being set during startup.
        /// </summary>
        private string contentsPath;
        /// <summary>
        /// Folder containing the add-in assembly. It is computed once in a static initializer, and
        /// OnStartup builds appDLL and the sibling file paths from it.
        /// </summary>
        private static string appPath = Path.GetDirectoryName(typeof(ViewSync).Assembly.Location);
        /// <summary>
        /// Root of the per-user local application data folder. It is passed to every settings load
        /// and save, and it roots the log and default licence folders.
        /// </summary>
        private static string userAppDataPath = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        /// <summary>
        /// Full path of the assembly that every PushButtonData names. Revit loads the command class
        /// from it when a button is clicked, so OnStartup must set it before SetupRibbon and the
        /// Build helpers run.
        /// </summary>
        private static string appDLL;
        /// <summary>
        /// Paths built in OnStartup next to the add-in assembly.
        /// </summary>
        private string acceptedPath;
        private string postponeDatePath;
        private string debugPath;
        /// <summary>
        /// Instance field initialised from the resource text when the object is constructed, so it
        /// holds the text in the language active at that moment, before any saved language is
        /// applied.
        /// </summary>
        private string LANGUAGE_SELECTION = UI.ViewSyncResources.Ribbon_SelectLanguage;
        /// <summary>
        /// Instance field, unlike the other ribbon handles. ToggleButton dereferences it without a
        /// null check, so any SetAppSettings call made before SetupRibbon adds the button would
        /// throw.
        /// </summary>
        private RibbonItem _SyncToggle = null;
        /// <summary>
        /// Static handles to the ribbon items, kept so that the static
        /// RefreshLiveSectionButtonStates and ModifyRibbonOnLanguageChange can change text,
        /// tooltips, images and enabled state after creation. The Help, Remove, lock and Purchase
        /// handles are null-checked before use; the Purchase handle stays null when no purchase
        /// button was created.
        /// </summary>
        private static RibbonItem _2DLiveSectionButton = null;
        private static RibbonItem _3DLiveSectionButton = null;
        private static RibbonItem _2DLiveSectionLockButton = null;
        private static RibbonItem _3DLiveSectionLockButton = null;
        private static RibbonItem _LiveSectionsSettingsButton = null;
        private static RibbonItem _RemoveLiveViewsButton = null;
        private static RibbonItem _HelpButton = null;
        private static RibbonItem _PurchaseButton = null;
        private static RibbonItem _SyncSettings = null;
        private static RibbonItem _ChooseLanguages = null;
        private static RibbonItem _AboutSolletro = null;
        /// <summary>
        /// Normal and active image pairs for each toggling button. Each active image is its normal
        /// image with a green overlay. RefreshLiveSectionButtonStates and ToggleButton test the
        /// normal large image for null as a sign that the ribbon has been set up.
        /// </summary>
        private static ImageSource _SyncNormalLargeImage = null;
        private static ImageSource _SyncNormalSmallImage = null;
        private static ImageSource _SyncActiveLargeImage = null;
        private static ImageSource _SyncActiveSmallImage = null;
        private static ImageSource _2DNormalLargeImage = null;
        private static ImageSource _2DNormalSmallImage = null;
        private static ImageSource _2DActiveLargeImage = null;
        private static ImageSource _2DActiveSmallImage = null;
        private static ImageSource _3DNormalLargeImage = null;
        private static ImageSource _3DNormalSmallImage = null;
        private static ImageSource _3DActiveLargeImage = null;
        private static ImageSource _3DActiveSmallImage = null;
        private static ImageSource _2DLockNormalLargeImage = null;
        private static ImageSource _2DLockNormalSmallImage = null;
        private static ImageSource _2DLockActiveLargeImage = null;
        private static ImageSource _2DLockActiveSmallImage = null;
        private static ImageSource _3DLockNormalLargeImage = null;
        private static ImageSource _3DLockNormalSmallImage = null;
        private static ImageSource _3DLockActiveLargeImage = null;
        private static ImageSource _3DLockActiveSmallImage = null;
        /// <summary>
        /// Multiplier for the colour channels of loaded icons; a channel value of 200 becomes 124,
        /// and 255 becomes 158 after the cast truncates 158.1.
        /// </summary>
        private const double RibbonIconDarkenFactor = 0.62;
        /// <summary>
        /// OnStartup creates the handler and wraps it in SyncEvent. ExternalEvent.Create has to be
        /// called from a valid Revit API context, which OnStartup provides; raising SyncEvent later
        /// makes Revit run the handler inside such a context.
        /// </summary>
        public static ViewSyncEventHandler VSEventHandler;
        public static ExternalEvent SyncEvent;
        /// <summary>
        /// Copied from stored settings by SetAppSettings together with the other sync flags.
        /// </summary>
        public static bool DoNotChange3DVerticalExtents = false;
        /// <summary>
        /// Reset by SetAppSettings to a new two-entry list of zero points, the same as
        /// OldZoomCorners.
        /// </summary>
        public static IList<XYZ> LastPlanZoomCorners;
        public static Autodesk.Revit.DB.ElementId LastActivePlanViewId = Autodesk.Revit.DB.ElementId.InvalidElementId;

        /// <summary>
        /// Resets the pending live 2D startup workflow state.
        /// </summary>
        public static void ResetPendingLive2DStartup()
        {
            // Puts every pending field back to the value its field initializer gives, so after a
            // reset the workflow looks the same as at a fresh start. SetAppSettings calls this on
            // every settings load, so opening or switching documents drops any 2D startup that was
            // under way.
            PendingLive2DStartup = Live2DStartupPhase.None;
            PendingLive2DNSTemplate = String.Empty;
            PendingLive2DEWTemplate = String.Empty;
            PendingLive2DPlanTopZ = 10.0;
            PendingLive2DPlanBottomZ = 0.0;
            PendingLive2DForceRecreateNS = false;
            PendingLive2DForceRecreateEW = false;
            PendingLive2DOriginPlanViewId = ElementId.InvalidElementId;
        }

        /// <summary>
        /// Phases of the pending live 2D startup. None is the idle value that
        /// ResetPendingLive2DStartup restores; the other values name a north-south step, an
        /// east-west step and a finalise step.
        /// </summary>
        public enum Live2DStartupPhase
        {
            None = 0,
            CreateOrActivateNorthSouth = 1,
            CreateOrActivateEastWest = 2,
            Finalize = 3
        }

        /// <summary>
        /// Holds the current phase of the live 2D startup; None means no startup is pending.
        /// </summary>
        public static Live2DStartupPhase PendingLive2DStartup = Live2DStartupPhase.None;

        /// <summary>
        /// The two template names start empty and are cleared again by ResetPendingLive2DStartup.
        /// </summary>
        public static string PendingLive2DNSTemplate = String.Empty;
        public static string PendingLive2DEWTemplate = String.Empty;

        /// <summary>
        /// Default plan top and bottom Z values for the pending 2D startup;
        /// ResetPendingLive2DStartup restores these same two values.
        /// </summary>
        public static double PendingLive2DPlanTopZ = 10.0;
        public static double PendingLive2DPlanBottomZ = 0.0;

        // Force-recreate flags for NS/EW section views.
        public static bool PendingLive2DForceRecreateNS = false;
        public static bool PendingLive2DForceRecreateEW = false;

        // Original plan view id before workflow starts.
        public static ElementId PendingLive2DOriginPlanViewId = ElementId.InvalidElementId;

        /// <summary>
        /// Packed ARGB colour and line weight for the live 2D sections. SetAppSettings overwrites
        /// both from stored settings, so these initial values apply only before the first load.
        /// </summary>
        public static int Live2DSectionColorArgb = -9216;
        public static int Live2DSectionLineWeight = 6;

        /// <summary>
        /// SetAppSettings clears this to InvalidElementId on every settings load.
        /// </summary>
        public static ElementId PendingRestoreViewId = ElementId.InvalidElementId;
        public static bool PendingLive3DForceSync = false;

        /// <summary>
        /// The steps run in a fixed order. Handlers and the external event come first, then the
        /// file paths, which the ribbon builders need through appDLL. Logging is started before
        /// licensing, and the ribbon is built last; its result is the startup result.
        /// </summary>
        public Result OnStartup(UIControlledApplication application)
        {
            // DocumentOpened is raised by the ControlledApplication while ViewActivated is a UI
            // event; both handlers reload settings and push them into the static fields.
            application.ViewActivated += new EventHandler<ViewActivatedEventArgs>(application_ViewActivated);
            application.ControlledApplication.DocumentOpened += new EventHandler<DocumentOpenedEventArgs>(application_DocumentOpened);
            VSEventHandler = new ViewSyncEventHandler();
            SyncEvent = ExternalEvent.Create(VSEventHandler);

            // Trims the last five characters from appPath to form contentsPath.
            removePos = appPath.Length - 5;
            contentsPath = appPath.Remove(removePos);
            // Every ribbon button refers to this path, so it has to be set before SetupRibbon.
            appDLL = appPath + "\\ViewSync.dll";
            acceptedPath = appPath + "\\config.lic";
            postponeDatePath = appPath + "\\post.lic";
            debugPath = appPath + "\\debug.txt";

            // InitializeSolletroLogging catches every exception, so a log folder that cannot be
            // created or a file that cannot be moved does not stop startup; logging may simply be
            // absent.
            InitializeSolletroLogging();
            Licensing.ViewSyncLicenseService.Initialize(CreateSolletroLicenseOptions());

            // SetupRibbon returns Failed only when subscribing to Idling throws; otherwise startup
            // succeeds.
            return SetupRibbon(application);
        }

        /// <summary>
        /// Builds the licence manager options from environment overrides. This must run after
        /// InitializeSolletroLogging, because it hands over ViewSyncLog.Current as the logger.
        /// </summary>
        private static Solletro.Licensing.SolletroLicenseManagerOptions CreateSolletroLicenseOptions()
        {
            // Every value follows the same rule: the environment variable, trimmed, if it holds
            // any non-whitespace text, otherwise the default given here.
            string appName = ReadLicenseConfigurationValue("SOLLETRO_LICENSE_APP_NAME", VIEWSYNC_APP_NAME);
            string companyName = ReadLicenseConfigurationValue("SOLLETRO_LICENSE_COMPANY_NAME", LicenseDefaultCompanyName);
            string productDisplayName = ReadLicenseConfigurationValue("SOLLETRO_LICENSE_PRODUCT_DISPLAY_NAME", LicenseDefaultProductDisplayName);
            string keygenAccountId = ReadLicenseConfigurationValue("SOLLETRO_LICENSE_KEYGEN_ACCOUNT_ID", LicenseDefaultKeygenAccountId);
            string keygenProductToken = ReadLicenseConfigurationValue("SOLLETRO_LICENSE_KEYGEN_PRODUCT_TOKEN", LicenseDefaultKeygenProductToken);
            string keygenProductId = ReadLicenseConfigurationValue("SOLLETRO_LICENSE_KEYGEN_PRODUCT_ID", LicenseDefaultKeygenProductId);
            string keygenApiBaseUrl = ReadLicenseConfigurationValue("SOLLETRO_LICENSE_KEYGEN_API_BASE_URL", "https://api.keygen.sh/v1");
            string fastSpringProductId = ReadLicenseConfigurationValue("SOLLETRO_LICENSE_FASTSPRING_PRODUCT_ID", LicenseDefaultFastSpringProductId);
            string fastSpringStoreUrl = ReadLicenseConfigurationValue("SOLLETRO_LICENSE_FASTSPRING_STORE_URL", string.Empty);
            string fastSpringCheckoutUrl = ReadLicenseConfigurationValue("SOLLETRO_LICENSE_FASTSPRING_CHECKOUT_URL", LicenseDefaultFastSpringCheckoutUrl);

            // Default licence folder: local application data, then the company name, then the app
            // name. Because companyName may itself come from an environment override, the default
            // folder follows that override.
            string defaultStorageDirectoryPath = Path.Combine(
                userAppDataPath,
                companyName,
                VIEWSYNC_APP_NAME);

            // A storage-directory override replaces the whole computed path, so when it is set the
            // company name no longer affects where the licence file lives.
            string storageDirectoryPath = ReadLicenseConfigurationValue(
                "SOLLETRO_LICENSE_STORAGE_DIRECTORY",
                defaultStorageDirectoryPath);

            string storageFileName = ReadLicenseConfigurationValue(
                "SOLLETRO_LICENSE_STORAGE_FILE",
                LicenseDefaultStorageFileName);

            // Parsed as an integer with a floor of zero; see ReadLicenseConfigurationInt.
            int localTrialDurationDays = ReadLicenseConfigurationInt(
                "SOLLETRO_LICENSE_LOCAL_TRIAL_DAYS",
                LicenseDefaultLocalTrialDurationDays);

            string localTrialStorageScope = ReadLicenseConfigurationValue(
                "SOLLETRO_LICENSE_LOCAL_TRIAL_SCOPE",
                LicenseDefaultLocalTrialStorageScope);

            return new Solletro.Licensing.SolletroLicenseManagerOptions
            {
                ApplicationName = appName,
                CompanyName = companyName,
                AccountId = keygenAccountId,
                ProductToken = keygenProductToken,
                ProductId = keygenProductId,
                ProductDisplayName = productDisplayName,
                ApiBaseUrl = keygenApiBaseUrl,
                FastSpringProductId = fastSpringProductId,
                FastSpringStoreUrl = fastSpringStoreUrl,
                FastSpringCheckoutUrl = fastSpringCheckoutUrl,
                StorageDirectoryPath = storageDirectoryPath,
                StorageFileName = storageFileName,
                LocalTrialDurationDays = localTrialDurationDays,
                LocalTrialStorageScope = localTrialStorageScope,
                Logger = ViewSyncLog.Current
            };
        }

        private static string ReadLicenseConfigurationValue(string environmentVariableName, string defaultValue)
        {
            // A variable that is unset or contains only whitespace falls back to the default; any
            // other value is trimmed, so "  abc " becomes "abc".
            string configuredValue = Environment.GetEnvironmentVariable(environmentVariableName);
            if (string.IsNullOrWhiteSpace(configuredValue))
            {
                return defaultValue;
            }

            return configuredValue.Trim();
        }

        private static int ReadLicenseConfigurationInt(string environmentVariableName, int defaultValue)
        {
            // The value is trimmed and parsed: " 14 " gives 14 and "-3" is clamped to 0. Text that
            // does not parse, such as "abc" or a number too large for int, falls back to the
            // default.
            string configuredValue = Environment.GetEnvironmentVariable(environmentVariableName);
            if (string.IsNullOrWhiteSpace(configuredValue))
            {
                return defaultValue;
            }

            if (int.TryParse(configuredValue.Trim(), out int parsedValue))
            {
                return parsedValue < 0 ? 0 : parsedValue;
            }

            return defaultValue;
        }

        private static void InitializeSolletroLogging()
        {
            try
            {
                // The log file name comes from SOLLETRO_LOG_APP_NAME when set, otherwise from the
                // executing assembly's name; the override is not trimmed.
                string appNameOverride = Environment.GetEnvironmentVariable("SOLLETRO_LOG_APP_NAME");
                string resolvedAppName = string.IsNullOrWhiteSpace(appNameOverride)
                    ? Assembly.GetExecutingAssembly().GetName().Name
                    : appNameOverride;

                // This folder is built from the fixed default company constant, not from the
                // overridable licence company name, so licence and log folders can differ. With no
                // override and an assembly named ViewSync, the file is logs\ViewSync.log under the
                // app folder.
                string logDirectory = Path.Combine(userAppDataPath, LicenseDefaultCompanyName, VIEWSYNC_APP_NAME, ViewSyncLogDirectoryName);
                string logFilePath = Path.Combine(logDirectory, resolvedAppName + ".log");
                // Rotation runs before ViewSyncLog.Initialize opens the file, so each session
                // starts writing into a fresh active log.
                RotateLogFilesOnStartup(logFilePath, ViewSyncRetainedStartupLogCount);

                // WriteToSystemTrace also sends entries to System.Diagnostics trace listeners, in
                // addition to the file written at the configured level.
                ViewSyncLog.Initialize(new Pelogic.Logging.PelogicLogOptions
                {
                    ApplicationName = resolvedAppName,
                    LogFilePath = logFilePath,
                    FileOutputLevel = GetConfiguredSolletroLogLevel(),
                    WriteToSystemTrace = true
                });

                ViewSyncLog.Normal("ViewSync startup logging initialized.");
            }
            catch (Exception)
            {
                // Logging must never block add-in startup.
            }
        }

        /// <summary>
        /// Moves the active log into numbered archives, keeping at most retainedArchiveCount of
        /// them. Nothing is rotated when the active file is missing or empty, and any exception
        /// ends rotation part-way without reporting it.
        /// </summary>
        private static void RotateLogFilesOnStartup(string activeLogFilePath, int retainedArchiveCount)
        {
            if (string.IsNullOrWhiteSpace(activeLogFilePath) || retainedArchiveCount < 1)
            {
                return;
            }

            try
            {
                string normalizedLogFilePath = Path.GetFullPath(activeLogFilePath);
                string logDirectory = Path.GetDirectoryName(normalizedLogFilePath);
                if (string.IsNullOrWhiteSpace(logDirectory))
                {
                    return;
                }

                // Creating the folder up front lets the logger write its first file there on a
                // first run.
                Directory.CreateDirectory(logDirectory);

                FileInfo activeLogInfo = new FileInfo(normalizedLogFilePath);
                // A missing or zero-length active log is left as is, so an empty file from an
                // earlier session is reused instead of pushing the archives along.
                if (!activeLogInfo.Exists || activeLogInfo.Length <= 0L)
                {
                    return;
                }

                // The loop walks from the highest index down so each move targets a slot that is
                // already free. With 5 kept: delete .5, then .4 to .5, .3 to .4, .2 to .3, .1 to
                // .2.
                for (int archiveIndex = retainedArchiveCount; archiveIndex >= 1; archiveIndex--)
                {
                    string source = BuildArchivedLogPath(normalizedLogFilePath, archiveIndex);
                    if (!File.Exists(source))
                    {
                        continue;
                    }

                    if (archiveIndex == retainedArchiveCount)
                    {
                        File.Delete(source);
                        continue;
                    }

                    string destination = BuildArchivedLogPath(normalizedLogFilePath, archiveIndex + 1);
                    // File.Move does not overwrite an existing file, so any file already at the
                    // destination is deleted first.
                    if (File.Exists(destination))
                    {
                        File.Delete(destination);
                    }

                    File.Move(source, destination);
                }

                // The .1 slot has normally been emptied by the loop; it is deleted again before
                // the move because File.Move would throw if it existed.
                string firstArchivedLog = BuildArchivedLogPath(normalizedLogFilePath, 1);
                if (File.Exists(firstArchivedLog))
                {
                    File.Delete(firstArchivedLog);
                }

                // The previous session's log becomes archive .1, leaving no active file for the
                // logger to open.
                File.Move(normalizedLogFilePath, firstArchivedLog);
            }
            catch (Exception)
            {
                // Log rotation is best effort and must never block startup.
            }
        }

        private static string BuildArchivedLogPath(string activeLogFilePath, int archiveIndex)
        {
            // Inserts the index between the base name and the extension: logs\ViewSync.log with
            // index 2 gives logs\ViewSync.2.log.
            string directory = Path.GetDirectoryName(activeLogFilePath);
            string baseName = Path.GetFileNameWithoutExtension(activeLogFilePath);
            string extension = Path.GetExtension(activeLogFilePath);
            return Path.Combine(directory, baseName + "." + archiveIndex.ToString() + extension);
        }

        /// <summary>
        /// The SOLLETRO_LOG_LEVEL variable is matched case-insensitively against the level names. A
        /// missing or unknown value falls back to Debug, so file logging stays verbose by default.
        /// </summary>
        private static Pelogic.Logging.PelogicLogLevel GetConfiguredSolletroLogLevel()
        {
            // Enum.TryParse also accepts numeric strings such as "2", including numbers that match
            // no named level.
            string configuredLevel = Environment.GetEnvironmentVariable("SOLLETRO_LOG_LEVEL");
            if (!string.IsNullOrWhiteSpace(configuredLevel) &&
                Enum.TryParse<Pelogic.Logging.PelogicLogLevel>(configuredLevel, true, out Pelogic.Logging.PelogicLogLevel parsedLevel))
            {
                return parsedLevel;
            }

            return Pelogic.Logging.PelogicLogLevel.Debug;
        }

        /// <summary>
        /// Builds the ViewSync tab and its two panels, stores the ribbon handles and icons, sets
        /// thisApp, applies the global settings, and finally subscribes to Idling.
        /// </summary>
        private Result SetupRibbon(UIControlledApplication application)
        {
            // Runs before the purchase-button decision below, which reads IsPro and IsPaidPro.
            Licensing.ViewSyncLicenseService.ApplyRuntimeState();

            try
            {
                // GetRibbonPanels throws when the tab does not exist, so the catch creates the tab
                // on first use and leaves an existing tab alone.
                application.GetRibbonPanels("ViewSync");
            }
            catch
            {
                application.CreateRibbonTab("ViewSync");
            }

            List<RibbonPanel> panelList = application.GetRibbonPanels("ViewSync");
            // Attach sync controls to the existing "ViewSync" panel if available.
            bool Exist = false;
            RibbonPanel thisRibbonPanel = null;
            foreach (RibbonPanel tmpRibbonPanel in panelList)
            {
                if (tmpRibbonPanel.Name == "ViewSync")
                {
                    thisRibbonPanel = tmpRibbonPanel;
                    Exist = true;
                    break;
                }
            }

            if (Exist == false)
            {
                thisRibbonPanel = application.CreateRibbonPanel("ViewSync", "ViewSync");
            }

            // sync toggle button (push button)
            PushButtonData SyncToggleData = new PushButtonData("btnSyncViews",
                                                           "Sync Views",
                                                    appDLL,
                                                    "ViewSync.ViewSyncCommand");
            // Pack URIs address images embedded as resources in the ViewSync assembly; each is
            // loaded and darkened by LoadContrastEnhancedIcon.
            Uri uriImageSyncLarge = new Uri("pack://application:,,,/ViewSync;component/UI/Images/Icons/SyncViews_RV_32x32.png", UriKind.Absolute);
            Uri uriImageSyncSmall = new Uri("pack://application:,,,/ViewSync;component/UI/Images/Icons/SyncViews_RV_16x16.png", UriKind.Absolute);
            BitmapSource syncLargeImage = LoadContrastEnhancedIcon(uriImageSyncLarge);
            BitmapSource syncSmallImage = LoadContrastEnhancedIcon(uriImageSyncSmall);
            // The normal and active pairs are kept so ToggleButton can switch images when Syncing
            // changes.
            _SyncNormalLargeImage = syncLargeImage;
            _SyncNormalSmallImage = syncSmallImage;
            // The size argument matches the pixel size of the source image, so the green overlay
            // covers the icon exactly: 32 for the large image, 16 for the small one.
            _SyncActiveLargeImage = CreateGreenTintedImage(syncLargeImage, 32);
            _SyncActiveSmallImage = CreateGreenTintedImage(syncSmallImage, 16);
            SyncToggleData.LargeImage = syncLargeImage;
            SyncToggleData.Image = syncSmallImage;
            SyncToggleData.ToolTip = UI.ViewSyncResources.ToolTip_SyncViews;
            // A single ContextualHelp object is shared by most of the buttons below and by the
            // split button.
            ContextualHelp viewSyncContextHelp = new ContextualHelp(ContextualHelpType.Url, "http://www.vendor.example/viewsync.html");
            SyncToggleData.SetContextualHelp(viewSyncContextHelp);


            // sync settings button (push button)
            PushButtonData SyncSettingsData = new PushButtonData("btnSyncSettings",
                                                           UI.ViewSyncResources.Ribbon_SyncSettings,
                                                    appDLL,
                                                    "ViewSync.ViewSyncSettings");
            // The settings images are not kept in static fields, because this button never changes
            // its image.
            Uri uriImageSyncSettingsLarge = new Uri("pack://application:,,,/ViewSync;component/UI/Images/Icons/ViewSyncSettings_RV_32x32.png", UriKind.Absolute);
            Uri uriImageSyncSettingsSmall = new Uri("pack://application:,,,/ViewSync;component/UI/Images/Icons/ViewSyncSettings_RV_16x16.png", UriKind.Absolute);
            BitmapSource syncSettingsLargeImage = LoadContrastEnhancedIcon(uriImageSyncSettingsLarge);
            BitmapSource syncSettingsSmallImage = LoadContrastEnhancedIcon(uriImageSyncSettingsSmall);
            SyncSettingsData.LargeImage = syncSettingsLargeImage;
            SyncSettingsData.Image = syncSettingsSmallImage;
            SyncSettingsData.ToolTip = UI.ViewSyncResources.ToolTip_Settings;
            SyncSettingsData.SetContextualHelp(viewSyncContextHelp);

            // 2D Live Section Button
            PushButtonData Sync2DLiveSectionsData = new PushButtonData("btnSync2DLiveSections",
                                                           UI.ViewSyncResources.Ribbon_Sync2DLiveSections,
                                                    appDLL,
                                                    "ViewSync.ViewSyncManualSync2DSections");
            Uri uriImageSync2DLiveSectionsLarge = new Uri("pack://application:,,,/ViewSync;component/UI/Images/Icons/2DLiveSection_RV_32x32.png", UriKind.Absolute);
            Uri uriImageSync2DLiveSectionsSmall = new Uri("pack://application:,,,/ViewSync;component/UI/Images/Icons/2DLiveSection_RV_16x16.png", UriKind.Absolute);
            BitmapSource sync2DLiveSectionsLargeImage = LoadContrastEnhancedIcon(uriImageSync2DLiveSectionsLarge);
            BitmapSource sync2DLiveSectionsSmallImage = LoadContrastEnhancedIcon(uriImageSync2DLiveSectionsSmall);
            // The 2D images are stored so RefreshLiveSectionButtonStates can show the green
            // version while Live2DSection is on.
            _2DNormalLargeImage = sync2DLiveSectionsLargeImage;
            _2DNormalSmallImage = sync2DLiveSectionsSmallImage;
            _2DActiveLargeImage = CreateGreenTintedImage(sync2DLiveSectionsLargeImage, 32);
            _2DActiveSmallImage = CreateGreenTintedImage(sync2DLiveSectionsSmallImage, 16);
            Sync2DLiveSectionsData.LargeImage = sync2DLiveSectionsLargeImage;
            Sync2DLiveSectionsData.Image = sync2DLiveSectionsSmallImage;
            Sync2DLiveSectionsData.ToolTip = UI.ViewSyncResources.ToolTip_2DLiveSections;
            Sync2DLiveSectionsData.SetContextualHelp(viewSyncContextHelp);


            // 3D Live Section Button
            PushButtonData Sync3DLiveSectionsData = new PushButtonData("btnSync3DLiveSections",
                                                           UI.ViewSyncResources.Ribbon_Sync3DLiveSections,
                                                    appDLL,
                                                    "ViewSync.ViewSyncManualSync3DSections");
            Uri uriImageSync3DLiveSectionsLarge = new Uri("pack://application:,,,/ViewSync;component/UI/Images/Icons/3DLiveSection_RV_32x32.png", UriKind.Absolute);
            Uri uriImageSync3DLiveSectionsSmall = new Uri("pack://application:,,,/ViewSync;component/UI/Images/Icons/3DLiveSection_RV_16x16.png", UriKind.Absolute);
            BitmapSource sync3DLiveSectionsLargeImage = LoadContrastEnhancedIcon(uriImageSync3DLiveSectionsLarge);
            BitmapSource sync3DLiveSectionsSmallImage = LoadContrastEnhancedIcon(uriImageSync3DLiveSectionsSmall);
            // The 3D pairs work the same way, keyed on Live3DSectionBox.
            _3DNormalLargeImage = sync3DLiveSectionsLargeImage;
            _3DNormalSmallImage = sync3DLiveSectionsSmallImage;
            _3DActiveLargeImage = CreateGreenTintedImage(sync3DLiveSectionsLargeImage, 32);
            _3DActiveSmallImage = CreateGreenTintedImage(sync3DLiveSectionsSmallImage, 16);
            Sync3DLiveSectionsData.LargeImage = sync3DLiveSectionsLargeImage;
            Sync3DLiveSectionsData.Image = sync3DLiveSectionsSmallImage;
            Sync3DLiveSectionsData.ToolTip = UI.ViewSyncResources.Ribbon_Sync3DLiveSections;
            Sync3DLiveSectionsData.SetContextualHelp(viewSyncContextHelp);

            // Live zoom lock buttons (toggle)
            PushButtonData Sync2DLiveSectionsLockData = new PushButtonData("btnLiveSections2DLock",
                                                        GetLocalizedText("Ribbon_LiveSections2DLock", "Lock 2D"),
                                                        appDLL,
                                                        "ViewSync.ViewSyncToggleLiveSections2DLock");
            // Lock icons are drawn in code rather than loaded, so they are not darkened; only the
            // active versions get the green tint.
            BitmapSource lock2DLargeImage = CreateLockIcon(32);
            BitmapSource lock2DSmallImage = CreateLockIcon(16);
            _2DLockNormalLargeImage = lock2DLargeImage;
            _2DLockNormalSmallImage = lock2DSmallImage;
            _2DLockActiveLargeImage = CreateGreenTintedImage(lock2DLargeImage, 32);
            _2DLockActiveSmallImage = CreateGreenTintedImage(lock2DSmallImage, 16);
            Sync2DLiveSectionsLockData.LargeImage = lock2DLargeImage;
            Sync2DLiveSectionsLockData.Image = lock2DSmallImage;
            Sync2DLiveSectionsLockData.ToolTip = GetLocalizedText("ToolTip_LiveSections2DLock", "Lock live 2D section zoom while keeping section centering synced to the plan.");
            Sync2DLiveSectionsLockData.SetContextualHelp(viewSyncContextHelp);

            PushButtonData Sync3DLiveSectionsLockData = new PushButtonData("btnLiveSections3DLock",
                                                        GetLocalizedText("Ribbon_LiveSections3DLock", "Lock 3D"),
                                                        appDLL,
                                                        "ViewSync.ViewSyncToggleLiveSections3DLock");
            BitmapSource lock3DLargeImage = CreateLockIcon(32);
            BitmapSource lock3DSmallImage = CreateLockIcon(16);
            _3DLockNormalLargeImage = lock3DLargeImage;
            _3DLockNormalSmallImage = lock3DSmallImage;
            _3DLockActiveLargeImage = CreateGreenTintedImage(lock3DLargeImage, 32);
            _3DLockActiveSmallImage = CreateGreenTintedImage(lock3DSmallImage, 16);
            Sync3DLiveSectionsLockData.LargeImage = lock3DLargeImage;
            Sync3DLiveSectionsLockData.Image = lock3DSmallImage;
            Sync3DLiveSectionsLockData.ToolTip = GetLocalizedText("ToolTip_LiveSections3DLock", "Lock live 3D zoom and camera direction while keeping centering synced to the plan.");
            Sync3DLiveSectionsLockData.SetContextualHelp(viewSyncContextHelp);

            // With IsSynchronizedWithCurrentItem set to false, the split button keeps its first
            // item, the sync toggle, as its face instead of switching to the last item clicked.
            SplitButtonData splitButtonData = new SplitButtonData("ViewSyncSB", UI.ViewSyncResources.ViewSyncApp);
            SplitButton splitButton = thisRibbonPanel.AddItem(splitButtonData) as SplitButton;

            splitButton.IsSynchronizedWithCurrentItem = false;
            splitButton.SetContextualHelp(viewSyncContextHelp);

            // Added first so it is the face of the split button.
            _SyncToggle = splitButton.AddPushButton(SyncToggleData);

            _SyncSettings = splitButton.AddPushButton(SyncSettingsData);
            _ChooseLanguages = splitButton.AddPushButton(BuildLanguagePushButtonData());

            _AboutSolletro = splitButton.AddPushButton(BuildAboutPushButtonData());
            // The Live Sections settings button reuses the two sync-settings icons.
            PushButtonData liveSectionsSettingsData = new PushButtonData("btnLiveSectionsSettings",
                                                                        UI.ViewSyncResources.Ribbon_LiveSectionsSettings,
                                                                        appDLL,
                                                                        "ViewSync.ViewSyncLiveSectionsSettings");

            liveSectionsSettingsData.LargeImage = LoadContrastEnhancedIcon(new Uri("pack://application:,,,/ViewSync;component/UI/Images/Icons/ViewSyncSettings_RV_32x32.png", UriKind.Absolute));
            liveSectionsSettingsData.Image = LoadContrastEnhancedIcon(new Uri("pack://application:,,,/ViewSync;component/UI/Images/Icons/ViewSyncSettings_RV_16x16.png", UriKind.Absolute));
            liveSectionsSettingsData.ToolTip = UI.ViewSyncResources.ToolTip_LiveSectionsSettings;
            liveSectionsSettingsData.SetContextualHelp(viewSyncContextHelp);

            PushButtonData removeLiveViewsData = new PushButtonData("btnRemoveLiveViews",
                GetLocalizedText("Ribbon_RemoveLiveViews", "Remove"),
                appDLL,
                "ViewSync.ViewSyncRemoveLiveViews");
            // The Remove icon is drawn at both sizes by CreateDeleteIcon and is not darkened.
            removeLiveViewsData.LargeImage = CreateDeleteIcon(32);
            removeLiveViewsData.Image = CreateDeleteIcon(16);
            removeLiveViewsData.ToolTip = GetLocalizedText(
                "ToolTip_RemoveLiveViews",
                "Delete all working live 2D/3D views and turn off live 2D/3D modes.");
            removeLiveViewsData.SetContextualHelp(viewSyncContextHelp);

            PushButtonData helpData = BuildHelpPushButtonData();
            // The purchase button is wanted only for a Pro licence that is not paid Pro.
            bool shouldShowPurchaseButton = Licensing.ViewSyncLicenseService.IsPro && !Licensing.ViewSyncLicenseService.IsPaidPro;
            PushButtonData purchaseData = null;
            // On the .NET Framework runtime the button's visibility is never changed later, so it
            // is only created when it should show right now. On any other runtime it is always
            // created, and RefreshLiveSectionButtonStates shows or hides it. Example: paid Pro on
            // .NET Framework means no button at all.
            if (!IsLegacyDotNetFrameworkRuntime() || shouldShowPurchaseButton)
            {
                purchaseData = BuildPurchasePushButtonData();
            }
            // Places the live-section buttons on their own panel and stores their handles in the
            // static fields.
            AddLiveSectionStandaloneButtons(
                application,
                Sync2DLiveSectionsData,
                Sync3DLiveSectionsData,
                liveSectionsSettingsData,
                removeLiveViewsData,
                Sync2DLiveSectionsLockData,
                Sync3DLiveSectionsLockData,
                helpData,
                purchaseData);

            // Set here, after every button exists, because SetAppSettings below reaches the ribbon
            // through thisApp.
            thisApp = this;

            // No document path is given, so these are the global settings; per-document settings
            // replace them later in application_DocumentOpened.
            ViewSyncSettingsStorage appSettings = new ViewSyncSettingsStorage();
            appSettings.LoadAppSettings(userAppDataPath);
            SetAppSettings(appSettings);

            try
            {
                // When subscribing throws, a message box is shown and Failed is returned, although
                // the ribbon has already been built.
                application.Idling += new EventHandler<IdlingEventArgs>(ViewSyncWorker.IdlingWorker);
            }
            catch (Exception ex)
            {
                System.Windows.MessageBox.Show("Failed attempting to subscribe to application.Idling");
                return Result.Failed;
            }

            return Result.Succeeded;
        }

        private static PushButtonData BuildAboutPushButtonData()
        {
            PushButtonData aboutData = new PushButtonData("btnAbout",
                                                          UI.ViewSyncResources.Ribbon_AboutSolletro,
                                                          appDLL,
                                                          "ViewSync.About_Command");
            BitmapSource aboutLargeImage = LoadContrastEnhancedIcon(new Uri("pack://application:,,,/ViewSync;component/UI/Images/Icons/AboutSolletro_RV_32x32.png", UriKind.Absolute));
            BitmapSource aboutSmallImage = LoadContrastEnhancedIcon(new Uri("pack://application:,,,/ViewSync;component/UI/Images/Icons/AboutSolletro_RV_16x16.png", UriKind.Absolute));

            aboutData.LargeImage = aboutLargeImage;
            aboutData.Image = aboutSmallImage;
            aboutData.ToolTip = UI.ViewSyncResources.Ribbon_AboutSolletro;
            // The About button's contextual help points at its own page rather than at the shared
            // help object.
            aboutData.SetContextualHelp(new ContextualHelp(ContextualHelpType.Url, "https://www.vendor.example"));
            return aboutData;
        }

        private static PushButtonData BuildLanguagePushButtonData()
        {
            // Unlike the other buttons, the language button gets no contextual help.
            PushButtonData languageData = new PushButtonData("btnLanguages",
                                                             UI.ViewSyncResources.Ribbon_SelectLanguage,
                                                             appDLL,
                                                             "ViewSync.Commands.ChooseLanguage_Command");
            BitmapSource languageLargeImage = LoadContrastEnhancedIcon(new Uri("pack://application:,,,/ViewSync;component/UI/Images/Icons/Language_RV_32x32.png", UriKind.Absolute));
            BitmapSource languageSmallImage = LoadContrastEnhancedIcon(new Uri("pack://application:,,,/ViewSync;component/UI/Images/Icons/Language_RV_16x16.png", UriKind.Absolute));

            languageData.LargeImage = languageLargeImage;
            languageData.Image = languageSmallImage;
            languageData.ToolTip = UI.ViewSyncResources.ToolTip_SelectLanguage;
            return languageData;
        }

        private static PushButtonData BuildHelpPushButtonData()
        {
            PushButtonData helpData = new PushButtonData("btnHelp",
                                                         GetLocalizedText("Ribbon_Help", "Help"),
                                                         appDLL,
                                                         "ViewSync.Help_Command");
            // The Help button reuses the About icons; its contextual help is
            // ViewSyncHelpWebsiteUrl.
            helpData.LargeImage = LoadContrastEnhancedIcon(new Uri("pack://application:,,,/ViewSync;component/UI/Images/Icons/AboutSolletro_RV_32x32.png", UriKind.Absolute));
            helpData.Image = LoadContrastEnhancedIcon(new Uri("pack://application:,,,/ViewSync;component/UI/Images/Icons/AboutSolletro_RV_16x16.png", UriKind.Absolute));
            helpData.ToolTip = GetLocalizedText("ToolTip_Help", "Open the ViewSync help page.");
            helpData.SetContextualHelp(new ContextualHelp(ContextualHelpType.Url, ViewSyncHelpWebsiteUrl));
            return helpData;
        }

        private static PushButtonData BuildPurchasePushButtonData()
        {
            PushButtonData purchaseData = new PushButtonData("btnPurchasePro",
                                                             GetLocalizedText("Ribbon_PurchasePro", "Purchase Pro"),
                                                             appDLL,
                                                             "ViewSync.Purchase_Command");
            purchaseData.LargeImage = LoadContrastEnhancedIcon(new Uri("pack://application:,,,/ViewSync;component/UI/Images/Icons/ViewSyncSettings_RV_32x32.png", UriKind.Absolute));
            purchaseData.Image = LoadContrastEnhancedIcon(new Uri("pack://application:,,,/ViewSync;component/UI/Images/Icons/ViewSyncSettings_RV_16x16.png", UriKind.Absolute));
            purchaseData.ToolTip = GetLocalizedText("ToolTip_PurchasePro", "Open the secure checkout page to purchase ViewSync Pro.");
            // The checkout URL is resolved once, when the button is built; a URL the licence
            // service reports later does not change this button's help link.
            purchaseData.SetContextualHelp(new ContextualHelp(ContextualHelpType.Url, ResolvePurchaseCheckoutUrl()));
            return purchaseData;
        }

        internal static string ResolvePurchaseCheckoutUrl()
        {
            // Returns the URL from the licence service unless it is blank, in which case the
            // default checkout URL is used.
            string checkoutUrl = Licensing.ViewSyncLicenseService.CheckoutUrl;
            if (string.IsNullOrWhiteSpace(checkoutUrl))
            {
                return LicenseDefaultFastSpringCheckoutUrl;
            }

            return checkoutUrl;
        }

        private void AddLiveSectionStandaloneButtons(
            UIControlledApplication application,
            PushButtonData data2D,
            PushButtonData data3D,
            PushButtonData dataLiveSectionsSettings,
            PushButtonData dataRemoveLiveViews,
            PushButtonData data2DLock,
            PushButtonData data3DLock,
            PushButtonData dataHelp,
            PushButtonData dataPurchase)
        {
            RibbonPanel liveSectionsPanel = null;

            // Finds the Live Sections panel on the ViewSync tab, or creates it when it is missing,
            // so a second call does not create a duplicate panel.
            foreach (RibbonPanel panel in application.GetRibbonPanels(VIEWSYNC_APP_NAME))
            {
                if (panel.Name == LIVE_SECTIONS_PANEL_NAME)
                {
                    liveSectionsPanel = panel;
                    break;
                }
            }

            if (liveSectionsPanel == null)
            {
                liveSectionsPanel = application.CreateRibbonPanel(VIEWSYNC_APP_NAME, LIVE_SECTIONS_PANEL_NAME);
            }

            _2DLiveSectionButton = liveSectionsPanel.AddItem(data2D);
            _3DLiveSectionButton = liveSectionsPanel.AddItem(data3D);
            _LiveSectionsSettingsButton = liveSectionsPanel.AddItem(dataLiveSectionsSettings);
            _RemoveLiveViewsButton = liveSectionsPanel.AddItem(dataRemoveLiveViews);
            // The two lock buttons are stacked in one column; AddStackedItems returns them in the
            // order passed, so index 0 is 2D and index 1 is 3D.
            IList<RibbonItem> stackedLockButtons = liveSectionsPanel.AddStackedItems(data2DLock, data3DLock);
            _2DLiveSectionLockButton = stackedLockButtons[0];
            _3DLiveSectionLockButton = stackedLockButtons[1];
            _HelpButton = liveSectionsPanel.AddItem(dataHelp);
            // Cleared first so that a null handle always means no purchase button exists; the
            // purchase checks elsewhere test for this.
            _PurchaseButton = null;
            if (dataPurchase != null)
            {
                _PurchaseButton = liveSectionsPanel.AddItem(dataPurchase);
            }
        }


        public void application_DocumentOpened(object sender, DocumentOpenedEventArgs args)
        {
            // Settings are loaded for the opened document's path and applied straight away,
            // replacing the static values whether or not that document becomes the active one.
            ViewSyncSettingsStorage appSettings = new ViewSyncSettingsStorage();
            appSettings.LoadAppSettings(userAppDataPath, args.Document.PathName);
            SetAppSettings(appSettings);
        }

        private void application_ViewActivated(object sender, ViewActivatedEventArgs args)
        {
            // Runs only when the user moves to a view in a different document; the first
            // activation has no previous view, and the ?. check skips it.
            if (args.PreviousActiveView?.Document != null &&
                !args.PreviousActiveView.Document.Equals(args.CurrentActiveView.Document))
            {
                ViewSyncSettingsStorage appSettings = new ViewSyncSettingsStorage();
                // The previous document's settings are loaded and written back under its path. If
                // the save reports failure, a plain Exception is thrown from the event handler and
                // the new document's settings are not applied.
                appSettings.LoadAppSettings(userAppDataPath, args.PreviousActiveView.Document.PathName);
                if (!appSettings.SaveAppSettings(userAppDataPath, false, args.PreviousActiveView.Document.PathName))
                    throw new Exception();

                // A new storage object is used for the document being activated, so no values
                // carry over from the previous one.
                appSettings = new ViewSyncSettingsStorage();
                appSettings.LoadAppSettings(userAppDataPath, args.CurrentActiveView.Document.PathName);

                SetAppSettings(appSettings);
            }
        }

        private static BitmapSource LoadContrastEnhancedIcon(Uri iconUri)
        {
            // Every loaded ribbon icon goes through here and is darkened by
            // RibbonIconDarkenFactor.
            return CreateContrastEnhancedIcon(new BitmapImage(iconUri), RibbonIconDarkenFactor);
        }

        private static BitmapSource CreateContrastEnhancedIcon(BitmapSource source, double darkenFactor)
        {
            if (source == null)
            {
                return null;
            }

            // Converting to Bgra32 fixes the byte order at B, G, R, A for each pixel, whatever
            // format the source used.
            FormatConvertedBitmap convertedBitmap = new FormatConvertedBitmap(source, System.Windows.Media.PixelFormats.Bgra32, null, 0d);

            // Four bytes per pixel, so a 32-pixel icon has a 128-byte stride and a 4096-byte
            // buffer.
            int stride = convertedBitmap.PixelWidth * 4;
            byte[] pixelBytes = new byte[stride * convertedBitmap.PixelHeight];
            convertedBitmap.CopyPixels(pixelBytes, stride, 0);

            for (int i = 0; i < pixelBytes.Length; i += 4)
            {
                // Fully transparent pixels are skipped; alpha is never changed, so the shape and
                // edges of the icon are kept.
                if (pixelBytes[i + 3] == 0)
                {
                    continue;
                }

                // Each colour channel is scaled and clamped to 0 to 255 before the cast; with
                // 0.62, blue 100 becomes 62.
                pixelBytes[i] = (byte)Math.Max(0d, Math.Min(255d, pixelBytes[i] * darkenFactor));
                pixelBytes[i + 1] = (byte)Math.Max(0d, Math.Min(255d, pixelBytes[i + 1] * darkenFactor));
                pixelBytes[i + 2] = (byte)Math.Max(0d, Math.Min(255d, pixelBytes[i + 2] * darkenFactor));
            }

            BitmapSource darkenedBitmap = BitmapSource.Create(
                convertedBitmap.PixelWidth,
                convertedBitmap.PixelHeight,
                convertedBitmap.DpiX,
                convertedBitmap.DpiY,
                System.Windows.Media.PixelFormats.Bgra32,
                null,
                pixelBytes,
                stride);
            // Freezing makes the bitmap read-only, so it can be shared across threads and assigned
            // to many buttons.
            darkenedBitmap.Freeze();

            return darkenedBitmap;
        }

        internal static string GetLocalizedText(string resourceKey, string fallbackValue)
        {
            // A missing key or a blank resource both give the English fallback, so a button never
            // ends up with empty text.
            string value = UI.ViewSyncResources.ResourceManager.GetString(resourceKey);
            return string.IsNullOrWhiteSpace(value) ? fallbackValue : value;
        }

        private static bool IsLegacyDotNetFrameworkRuntime()
        {
            // A blank or missing target framework name counts as not legacy, so the purchase
            // button is then handled as on a newer runtime.
            string targetFramework = AppDomain.CurrentDomain.SetupInformation.TargetFrameworkName;
            if (string.IsNullOrWhiteSpace(targetFramework))
            {
                return false;
            }

            return targetFramework.IndexOf(".NETFramework", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        /// <summary>
        /// Sets a public, writable bool Visible property through reflection when the item's type
        /// has one. It does nothing for a null item, and any exception is swallowed.
        /// </summary>
        private static void TrySetRibbonItemVisibility(RibbonItem ribbonItem, bool isVisible)
        {
            if (ribbonItem == null)
            {
                return;
            }

            try
            {
                PropertyInfo visibleProperty = ribbonItem.GetType().GetProperty("Visible", BindingFlags.Instance | BindingFlags.Public);
                if (visibleProperty == null || !visibleProperty.CanWrite || visibleProperty.PropertyType != typeof(bool))
                {
                    return;
                }

                visibleProperty.SetValue(ribbonItem, isVisible, null);
            }
            catch
            {
            }
        }

        internal void SetAppSettings(ViewSyncSettingsStorage appSettings)
        {
            // Tier restrictions are applied to the settings object before any value is copied, so
            // the static fields only ever receive the restricted values.
            Licensing.ViewSyncLicenseService.ApplyRestrictionsForTier(appSettings);
            Syncing = appSettings.SyncOn;
            // ToggleButton writes to _SyncToggle, so this method must not run before SetupRibbon
            // has added that button.
            ToggleButton();

            // The stored delay goes to ViewSyncWorker, while SectionDelay is fixed at 2.
            ViewSyncWorker.delay = appSettings.delay;
            SectionDelay = 2;
            SyncingPlanViews = appSettings.SyncingPlanViews;
            Syncing3DViews = appSettings.Syncing3DViews;
            SyncingElevationsWithPlan = appSettings.SyncingElevationsWithPlans;
            Syncing3DWithPlan = appSettings.Syncing3DWithPlans;
            SyncingElevationViews = appSettings.SyncingElevationViews;
            MaintainPlanViewZValue = appSettings.MaintainPlanViewZValue;
            DoNotSyncViewsOnSheets = appSettings.DoNotSyncViewsOnSheets;
            DoNotChange3DVerticalExtents = appSettings.DoNotChange3DVerticalExtents;
            Live3DSectionBox = appSettings.SyncSectionBox3D;
            Live2DSection = appSettings.SyncLive2Dsetting;
            // The three live view names are recomputed on every load instead of being read from
            // settings.
            Live2DNSName = LiveSectionViewService.ComputeNSSectionName("");
            Live2DEWName = LiveSectionViewService.ComputeEWSectionName("");
            Live2DTopPercent = appSettings.Live2DTopPercent;
            Live2DBottomPercent = appSettings.Live2DBottomPercent;
            Live3DSectionName = LiveSectionViewService.Compute3DSectionName("");
            Live3DLiveZoomLevel = appSettings.ThreeDLiveZoomLevel;
            Live3DLiveZoomFit = appSettings.ThreeDLiveZoomFit;
            Live3DManuallySetCrop = appSettings.Live3DManuallySetCrop;
            Live2DZoomLock = appSettings.Live2DZoomLock;
            Live3DZoomLock = appSettings.Live3DZoomLock;
            Live2DSectionColorArgb = appSettings.Live2DSectionColorArgb;
            Live2DSectionLineWeight = appSettings.Live2DSectionLineWeight;

            // others
            CmdLiveSync = false;
            // CmdLiveSync and PendingRestoreViewId are cleared on every load, so switching
            // documents drops these transient states.
            PendingRestoreViewId = ElementId.InvalidElementId;

            // Initialize any 2D Live section separate states
            ResetPendingLive2DStartup();

            // Both corner lists are reset to exactly two zero points.
            OldZoomCorners = new List<XYZ>();
            OldZoomCorners.Add(new XYZ(0, 0, 0));
            OldZoomCorners.Add(new XYZ(0, 0, 0));
            LastPlanZoomCorners = new List<XYZ>();
            LastPlanZoomCorners.Add(new XYZ(0, 0, 0));
            LastPlanZoomCorners.Add(new XYZ(0, 0, 0));

            SavedLanguage = appSettings.SavedLanguage;
            // SetAppLanguage also refreshes all ribbon text and the live button states through
            // ModifyRibbonOnLanguageChange.
            SetAppLanguage();
            // Licence state is applied again and the buttons refreshed last, so their enabled
            // state and purchase visibility match the licence after the new settings.
            Licensing.ViewSyncLicenseService.ApplyRuntimeState();
            RefreshLiveSectionButtonStates();
        }

        private void SetAppLanguage()
        {
            // The language is set before the ribbon update so that the resource lookups in
            // ModifyRibbonOnLanguageChange return text in the new language. The call goes through
            // thisApp rather than this.
            UI.TextLibrary.SetLanguage(SavedLanguage);
            thisApp.ModifyRibbonOnLanguageChange();

            UI.ChooseLanguage.LastSetLanguage = SavedLanguage;
        }

        public void ToggleButton()
        {
            // The label and tooltip describe the action the next click will take: turn syncing off
            // while Syncing is true, on while it is false.
            _SyncToggle.ItemText = Syncing ?
                    UI.ViewSyncResources.Ribbon_UnSyncViews :
                    UI.ViewSyncResources.Ribbon_SyncViews;
            _SyncToggle.ToolTip = Syncing ?
                    UI.ViewSyncResources.ToolTip_SyncViews_TurnOff :
                    UI.ViewSyncResources.ToolTip_SyncViews_TurnOn;

            // Images are swapped only when the item is a PushButton and the icons have been
            // loaded; otherwise only text and tooltip change.
            if (_SyncToggle is PushButton syncButton && _SyncNormalLargeImage != null)
            {
                syncButton.LargeImage = Syncing ? _SyncActiveLargeImage : _SyncNormalLargeImage;
                syncButton.Image = Syncing ? _SyncActiveSmallImage : _SyncNormalSmallImage;
            }
        }

        // Handle localization text updates
        public void ModifyRibbonOnLanguageChange()
        {
            // The core button handles are used without null checks and must already exist; the
            // optional ones are checked.
            ToggleButton();
            _2DLiveSectionButton.ItemText = UI.ViewSyncResources.Ribbon_Sync2DLiveSections;
            _2DLiveSectionButton.ToolTip = UI.ViewSyncResources.ToolTip_2DLiveSections;
            _3DLiveSectionButton.ItemText = UI.ViewSyncResources.Ribbon_Sync3DLiveSections;
            _3DLiveSectionButton.ToolTip = UI.ViewSyncResources.ToolTip_3DLiveSections;
            _LiveSectionsSettingsButton.ItemText = UI.ViewSyncResources.Ribbon_LiveSectionsSettings;
            _LiveSectionsSettingsButton.ToolTip = UI.ViewSyncResources.ToolTip_LiveSectionsSettings;
            if (_RemoveLiveViewsButton != null)
            {
                _RemoveLiveViewsButton.ItemText = GetLocalizedText("Ribbon_RemoveLiveViews", "Remove");
                _RemoveLiveViewsButton.ToolTip = GetLocalizedText(
                    "ToolTip_RemoveLiveViews",
                    "Delete all working live 2D/3D views and turn off live 2D/3D modes.");
            }
            _SyncSettings.ItemText = UI.ViewSyncResources.Ribbon_SyncSettings;
            _SyncSettings.ToolTip = UI.ViewSyncResources.ToolTip_Settings;
            _ChooseLanguages.ItemText = UI.ViewSyncResources.Ribbon_SelectLanguage;
            _ChooseLanguages.ToolTip = UI.ViewSyncResources.ToolTip_SelectLanguage;
            _AboutSolletro.ItemText = UI.ViewSyncResources.Ribbon_AboutSolletro;
            _AboutSolletro.ToolTip = UI.ViewSyncResources.ToolTip_AboutSolletro;
            if (_HelpButton != null)
            {
                _HelpButton.ItemText = GetLocalizedText("Ribbon_Help", "Help");
                _HelpButton.ToolTip = GetLocalizedText("ToolTip_Help", "Open the ViewSync help page.");
            }
            if (_PurchaseButton != null)
            {
                _PurchaseButton.ItemText = GetLocalizedText("Ribbon_PurchasePro", "Purchase Pro");
                _PurchaseButton.ToolTip = GetLocalizedText("ToolTip_PurchasePro", "Open the secure checkout page to purchase ViewSync Pro.");
            }
            if (_2DLiveSectionLockButton != null)
            {
                _2DLiveSectionLockButton.ItemText = GetLocalizedText("Ribbon_LiveSections2DLock", "Lock 2D");
                _2DLiveSectionLockButton.ToolTip = GetLocalizedText(
                    "ToolTip_LiveSections2DLock",
                    "Lock live 2D section zoom while keeping section centering synced to the plan.");
            }
            if (_3DLiveSectionLockButton != null)
            {
                _3DLiveSectionLockButton.ItemText = GetLocalizedText("Ribbon_LiveSections3DLock", "Lock 3D");
                _3DLiveSectionLockButton.ToolTip = GetLocalizedText(
                    "ToolTip_LiveSections3DLock",
                    "Lock live 3D zoom and camera direction while keeping centering synced to the plan.");
            }

            // Called last because it overwrites the live-button and lock tooltips set above,
            // adding the Active suffix or the licence-disabled text.
            RefreshLiveSectionButtonStates();
        }

        public static void RefreshLiveSectionButtonStates()
        {
            // Licence state drives everything below. Live buttons are enabled only with Pro, lock
            // buttons only with Pro and their live mode on, and purchase is offered only for Pro
            // that is not paid Pro.
            bool canUseLive = Licensing.ViewSyncLicenseService.IsPro;
            bool isPaidTier = Licensing.ViewSyncLicenseService.IsPaidPro;
            bool shouldShowPurchaseButton = canUseLive && !isPaidTier;
            string activeSuffix = GetLocalizedText("Ui_ActiveSuffix", "Active");
            string disabled2DTooltip = GetLocalizedText("License_RequiresPro_2D", "Live 2D Sections require a Pro license.");
            string disabled3DTooltip = GetLocalizedText("License_RequiresPro_3D", "Live 3D Sections require a Pro license.");
            string enabled2DLockTooltip = GetLocalizedText(
                "ToolTip_LiveSections2DLock",
                "Lock live 2D section zoom while keeping section centering synced to the plan.");
            string enabled3DLockTooltip = GetLocalizedText(
                "ToolTip_LiveSections3DLock",
                "Lock live 3D zoom and camera direction while keeping centering synced to the plan.");
            string disabled2DLockTooltip = GetLocalizedText(
                "ToolTip_LiveSections2DLock_Disabled",
                "Enable Live 2D Sections to use zoom lock.");
            string disabled3DLockTooltip = GetLocalizedText(
                "ToolTip_LiveSections3DLock_Disabled",
                "Enable Live 3D Sections to use camera/zoom lock.");
            // A stored lock only counts while its live mode is on; Live2DZoomLock true with
            // Live2DSection false shows the normal lock icon.
            bool is2DLocked = Live2DSection && Live2DZoomLock;
            bool is3DLocked = Live3DSectionBox && Live3DZoomLock;

            // The pattern match skips a missing or non-push item, and the image check skips
            // everything until SetupRibbon has loaded the icons.
            if (_2DLiveSectionButton is PushButton live2DButton && _2DNormalLargeImage != null)
            {
                live2DButton.Enabled = canUseLive;
                live2DButton.LargeImage = Live2DSection ? _2DActiveLargeImage : _2DNormalLargeImage;
                live2DButton.Image = Live2DSection ? _2DActiveSmallImage : _2DNormalSmallImage;
                // Example: Pro with 2D on gives the 2D tooltip plus " (Active)"; without Pro the
                // tooltip is the licence message whatever the mode is.
                live2DButton.ToolTip = canUseLive
                    ? (Live2DSection
                        ? UI.ViewSyncResources.ToolTip_2DLiveSections + " (" + activeSuffix + ")"
                        : UI.ViewSyncResources.ToolTip_2DLiveSections)
                    : disabled2DTooltip;
            }

            if (_3DLiveSectionButton is PushButton live3DButton && _3DNormalLargeImage != null)
            {
                live3DButton.Enabled = canUseLive;
                live3DButton.LargeImage = Live3DSectionBox ? _3DActiveLargeImage : _3DNormalLargeImage;
                live3DButton.Image = Live3DSectionBox ? _3DActiveSmallImage : _3DNormalSmallImage;
                live3DButton.ToolTip = canUseLive
                    ? (Live3DSectionBox
                        ? UI.ViewSyncResources.ToolTip_3DLiveSections + " (" + activeSuffix + ")"
                        : UI.ViewSyncResources.ToolTip_3DLiveSections)
                    : disabled3DTooltip;
            }

            if (_2DLiveSectionLockButton is PushButton live2DLockButton && _2DLockNormalLargeImage != null)
            {
                live2DLockButton.Enabled = canUseLive && Live2DSection;
                live2DLockButton.LargeImage = is2DLocked ? _2DLockActiveLargeImage : _2DLockNormalLargeImage;
                live2DLockButton.Image = is2DLocked ? _2DLockActiveSmallImage : _2DLockNormalSmallImage;
                // Tooltip priority is licence first, then whether the live mode is off, then the
                // locked or unlocked text.
                if (!canUseLive)
                    live2DLockButton.ToolTip = disabled2DTooltip;
                else if (!Live2DSection)
                    live2DLockButton.ToolTip = disabled2DLockTooltip;
                else
                    live2DLockButton.ToolTip = is2DLocked
                        ? enabled2DLockTooltip + " (" + activeSuffix + ")"
                        : enabled2DLockTooltip;
            }

            if (_3DLiveSectionLockButton is PushButton live3DLockButton && _3DLockNormalLargeImage != null)
            {
                live3DLockButton.Enabled = canUseLive && Live3DSectionBox;
                live3DLockButton.LargeImage = is3DLocked ? _3DLockActiveLargeImage : _3DLockNormalLargeImage;
                live3DLockButton.Image = is3DLocked ? _3DLockActiveSmallImage : _3DLockNormalSmallImage;
                if (!canUseLive)
                    live3DLockButton.ToolTip = disabled3DTooltip;
                else if (!Live3DSectionBox)
                    live3DLockButton.ToolTip = disabled3DLockTooltip;
                else
                    live3DLockButton.ToolTip = is3DLocked
                        ? enabled3DLockTooltip + " (" + activeSuffix + ")"
                        : enabled3DLockTooltip;
            }

            if (_PurchaseButton is PushButton purchaseButton)
            {
                // Visibility is changed only off the .NET Framework runtime. On that runtime the
                // button exists only if it was wanted at startup, so if the licence later becomes
                // paid it stays visible but is disabled.
                if (!IsLegacyDotNetFrameworkRuntime())
                {
                    TrySetRibbonItemVisibility(purchaseButton, shouldShowPurchaseButton);
                }
                purchaseButton.Enabled = shouldShowPurchaseButton;
                if (shouldShowPurchaseButton)
                {
                    purchaseButton.ItemText = GetLocalizedText("Ribbon_PurchasePro", "Purchase Pro");
                    purchaseButton.ToolTip = GetLocalizedText(
                        "ToolTip_PurchasePro",
                        "Open the secure checkout page to purchase ViewSync Pro.");
                }
            }
        }

        private static ImageSource CreateGreenTintedImage(BitmapSource source, int size)
        {
            // Draws the source image and then a semi-transparent green rectangle (alpha 110 of
            // 255) over the same size-by-size area, giving a vector DrawingImage.
            DrawingGroup drawingGroup = new DrawingGroup();
            drawingGroup.Children.Add(new ImageDrawing(source, new Rect(0, 0, size, size)));
            drawingGroup.Children.Add(
                new GeometryDrawing(
                    new SolidColorBrush(Color.FromArgb(110, 0, 210, 0)),
                    null,
                    new RectangleGeometry(new Rect(0, 0, size, size))));

            return new DrawingImage(drawingGroup);
        }

        private static BitmapSource CreateLockIcon(int size)
        {
            // Sizes below 16 are raised to 16. At 32 the pen is max(1.2, 2.4) = 2.4 wide; at 16 it
            // is 1.2.
            int iconSize = Math.Max(size, 16);
            DrawingVisual visual = new DrawingVisual();
            using (DrawingContext dc = visual.RenderOpen())
            {
                SolidColorBrush iconBrush = new SolidColorBrush(Color.FromArgb(255, 32, 38, 46));
                iconBrush.Freeze();

                Pen iconPen = new Pen(iconBrush, Math.Max(1.2, iconSize * 0.075));
                iconPen.StartLineCap = PenLineCap.Round;
                iconPen.EndLineCap = PenLineCap.Round;
                iconPen.LineJoin = PenLineJoin.Round;
                iconPen.Freeze();

                // Proportional layout; at 32 the body rectangle starts at (7.04, 14.08) and is
                // 17.92 wide by 12.8 high.
                Rect body = new Rect(iconSize * 0.22, iconSize * 0.44, iconSize * 0.56, iconSize * 0.40);
                dc.DrawRoundedRectangle(null, iconPen, body, iconSize * 0.05, iconSize * 0.05);

                StreamGeometry shackle = new StreamGeometry();
                using (StreamGeometryContext sgc = shackle.Open())
                {
                    // The shackle is an arc from (0.30, 0.44) to (0.70, 0.44) of the icon size
                    // with radius 0.20. The chord is exactly two radii, so the arc is a half
                    // circle; drawn clockwise with y pointing down, it bulges above the body.
                    sgc.BeginFigure(new Point(iconSize * 0.30, iconSize * 0.44), false, false);
                    sgc.ArcTo(
                        new Point(iconSize * 0.70, iconSize * 0.44),
                        new Size(iconSize * 0.20, iconSize * 0.20),
                        0,
                        false,
                        SweepDirection.Clockwise,
                        true,
                        false);
                }
                shackle.Freeze();
                dc.DrawGeometry(null, iconPen, shackle);

                double keyholeRadius = iconSize * 0.055;
                // The keyhole is a filled circle with a short filled bar below its centre.
                Point keyholeCenter = new Point(iconSize * 0.50, iconSize * 0.62);
                dc.DrawEllipse(iconBrush, null, keyholeCenter, keyholeRadius, keyholeRadius);
                dc.DrawRectangle(
                    iconBrush,
                    null,
                    new Rect(iconSize * 0.48, iconSize * 0.62, iconSize * 0.04, iconSize * 0.11));
            }

            // At 96 DPI one device-independent unit is one pixel, so the drawing fills exactly
            // iconSize pixels; RenderTargetBitmap accepts only the Pbgra32 format.
            RenderTargetBitmap renderTarget = new RenderTargetBitmap(
                iconSize,
                iconSize,
                96,
                96,
                System.Windows.Media.PixelFormats.Pbgra32);
            renderTarget.Render(visual);
            renderTarget.Freeze();
            return renderTarget;
        }

        private static BitmapSource CreateDeleteIcon(int size)
        {
            // Uses the same sizing rule and pen as CreateLockIcon. It draws a rounded body, a lid
            // line, a short handle line above it, and two crossing diagonals inside the body.
            int iconSize = Math.Max(size, 16);
            DrawingVisual visual = new DrawingVisual();
            using (DrawingContext dc = visual.RenderOpen())
            {
                SolidColorBrush iconBrush = new SolidColorBrush(Color.FromArgb(255, 180, 60, 60));
                iconBrush.Freeze();

                Pen iconPen = new Pen(iconBrush, Math.Max(1.2, iconSize * 0.075));
                iconPen.StartLineCap = PenLineCap.Round;
                iconPen.EndLineCap = PenLineCap.Round;
                iconPen.LineJoin = PenLineJoin.Round;
                iconPen.Freeze();

                Rect body = new Rect(iconSize * 0.24, iconSize * 0.34, iconSize * 0.52, iconSize * 0.48);
                dc.DrawRoundedRectangle(null, iconPen, body, iconSize * 0.04, iconSize * 0.04);
                dc.DrawLine(iconPen, new Point(iconSize * 0.20, iconSize * 0.34), new Point(iconSize * 0.80, iconSize * 0.34));
                dc.DrawLine(iconPen, new Point(iconSize * 0.42, iconSize * 0.26), new Point(iconSize * 0.58, iconSize * 0.26));
                dc.DrawLine(iconPen, new Point(iconSize * 0.36, iconSize * 0.47), new Point(iconSize * 0.64, iconSize * 0.73));
                dc.DrawLine(iconPen, new Point(iconSize * 0.64, iconSize * 0.47), new Point(iconSize * 0.36, iconSize * 0.73));
            }

            RenderTargetBitmap renderTarget = new RenderTargetBitmap(
                iconSize,
                iconSize,
                96,
                96,
                System.Windows.Media.PixelFormats.Pbgra32);
            renderTarget.Render(visual);
            renderTarget.Freeze();
            return renderTarget;
        }

        public Result OnShutdown(UIControlledApplication application)
        {
            // Removing with new delegate instances works, because delegates with the same target
            // and method compare equal.
            application.ControlledApplication.DocumentOpened -= new EventHandler<DocumentOpenedEventArgs>(application_DocumentOpened);
            application.ViewActivated -= new EventHandler<ViewActivatedEventArgs>(application_ViewActivated);

            // Remove the event handler when the add-in is unloaded
            // This is required to prevent the IdlingHandler from being called after the DLL gets unloaded
            application.Idling -= new EventHandler<IdlingEventArgs>(ViewSyncWorker.IdlingWorker);

            try
            {
                // The stored global settings are loaded and only the sync flag, the two zoom locks
                // and the language are overwritten, so every other value is saved back as it was
                // loaded.
                ViewSyncSettingsStorage appSettings = new ViewSyncSettingsStorage();
                appSettings.LoadAppSettings(userAppDataPath);
                appSettings.SyncOn = Syncing;
                appSettings.Live2DZoomLock = Live2DZoomLock;
                appSettings.Live3DZoomLock = Live3DZoomLock;
                appSettings.SavedLanguage = UI.TextLibrary.SelectedLanguage;

                // Tier restrictions are applied before saving, as on every load in SetAppSettings.
                Licensing.ViewSyncLicenseService.ApplyRestrictionsForTier(appSettings);
                // A failed save or any other exception is swallowed, so shutdown always continues
                // to close the log and return Succeeded.
                if (!appSettings.SaveAppSettings(userAppDataPath))
                    throw new Exception();
            }
            catch (Exception ex)
            {
                // cannot display exception in dark screen
            }

            // The log is closed last, after the settings save has finished.
            ViewSyncLog.Shutdown();

            return Result.Succeeded;
        }
    }
}
