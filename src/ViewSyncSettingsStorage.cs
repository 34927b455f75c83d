/*
 * Keeps a set of sync options in memory, tracks whether any of them changed, and writes them to or
 * reads them from an XML file under a per-user directory. Every public property setter compares
 * the new value with its backing field and raises the shared dirty flag only on a real change.
 * SaveAppSettings writes only when that flag is set or a forced save is asked for, then clears it.
 * LoadAppSettings deserializes a second instance and copies its values field by field, so loading
 * leaves this instance's dirty flag as it was. Both methods pick the file name the same way: a
 * shared default file, or one named from a stable hash of an existing document path.
 */
using ViewSync.UI;
using System;
using System.Diagnostics;
using System.IO;
using System.Xml.Serialization;

namespace ViewSync
{
    /// <summary>
    /// XmlSerializer writes each public read/write property as an element named after that
    /// property, so renaming a property, including the lowercase delay, means older files no longer
    /// fill it and it keeps the constructor default; the deserializer also needs the public
    /// parameterless constructor.
    /// </summary>
    public class ViewSyncSettingsStorage
    {
        /// <summary>
        /// GetSettingsDirectoryPath combines this with the application directory name below the
        /// caller's base path; changing either constant moves where settings are read and written,
        /// so existing files are no longer found.
        /// </summary>
        const string CompanyDirectoryName = "Solletro";
        const string ApplicationDirectoryName = "ViewSync";
        /// <summary>
        /// Dirty flag shared by every setter and cleared only after a successful serialize in
        /// SaveAppSettings; it is private and has no property, so it is never written to the XML
        /// file.
        /// </summary>
        private bool _settingsChanged;

        /// <summary>
        /// Sets the defaults that apply when nothing is loaded; XmlSerializer also calls this
        /// constructor for the temporary instance in LoadAppSettings, so any property missing from
        /// a saved file keeps the value set here. Assigning backing fields directly leaves the
        /// dirty flag false.
        /// </summary>
        public ViewSyncSettingsStorage()
        {
            _SyncOn = false;
            _DoNotSyncViewsOnSheets = true;
            _Syncing3DViews = true;
            _SyncingPlanViews = true;
            _SyncingElevationViews = true;
            _SyncingElevationsWithPlans = true;
            _MaintainPlanViewZValue = true;
            _Syncing3DWithPlans = true;
            _DoNotChange3DVerticalExtents = true;
            _SyncSectionBox3D = false;
            _SyncLive2Dsetting = false;
            _Live2DZoomLock = false;
            _Live3DZoomLock = false;
            _delay = 1;
            _LiveSectionDelay = 1;
            _twoDNSViewName = string.Empty;
            _twoDEWViewName = string.Empty;
            _threeDSectionViewName = string.Empty;
            _ThreeDLiveZoomLevel = ViewSyncZoomLevel.STANDARD;
            _ThreeDLiveZoomFit = false;
            _Live3DManuallySetCrop = false;
            _ThreeDZoomLevel = ViewSyncZoomLevel.STANDARD;
            _Live2DTopPercent = 0;
            _Live2DBottomPercent = 0;
            _SavedLanguage = ViewSyncLanguage.ENGLISH;
            // Same int as the field initializer's unchecked((int)0xFFFFDC00), so both defaults
            // agree; the constructor body runs after field initializers and would win if they
            // differed.
            _Live2DSectionColorArgb = -9216;
            _Live2DSectionLineWeight = 6;
        }

        /// <summary>
        /// Writes only when a setter has changed something or saveAnyway is true; otherwise it does
        /// nothing and returns true. Exceptions from path handling, directory creation or
        /// serialization are caught and traced, not rethrown.
        /// </summary>
        public bool SaveAppSettings(string userAppDatapath, bool saveAnyway = false, string docPathName = null)
        {
            if (_settingsChanged || saveAnyway == true)
            {
                StreamWriter streamWriter = null;
                try
                {
                    string fileName = "ViewSync.config";
                    // A document path that is null, empty or names a file that does not exist
                    // falls back to the shared ViewSync.config, so all such callers share one
                    // settings file.
                    if (!string.IsNullOrEmpty(docPathName) && File.Exists(docPathName))
                    {
                        // Per-document file named from the hash: a path "ab" gives 23*31+97 = 810,
                        // then 810*31+98 = 25208, so 25208.config. The hash can be negative,
                        // giving a name with a leading minus sign.
                        fileName = GetStableHashCode(docPathName).ToString() + ".config";
                    }
                    // A null base path makes Path.Combine throw; the catch below traces it and the
                    // method returns false only if changes were pending.
                    string settingsDirectoryPath = GetSettingsDirectoryPath(userAppDatapath);
                    string appSettingsPath = Path.Combine(settingsDirectoryPath, fileName);
                    Trace.WriteLine(appSettingsPath);

                    // Create also makes any missing parent directories, so the base, company and
                    // application levels all appear as needed.
                    DirectoryInfo directoryInfo = new DirectoryInfo(settingsDirectoryPath);
                    if (!directoryInfo.Exists)
                    {
                        directoryInfo.Create();
                    }

                    // Only public read/write properties are written; the private backing fields
                    // and the dirty flag are not.
                    XmlSerializer xmlSerializer = new XmlSerializer(typeof(ViewSyncSettingsStorage));
                    // The false argument means the file is replaced, not appended to.
                    streamWriter = new StreamWriter(appSettingsPath, false);
                    xmlSerializer.Serialize(streamWriter, this);
                    // Cleared only after Serialize returns, so a failed write keeps the changes
                    // marked as pending and a later call tries again.
                    _settingsChanged = false;
                }
                catch (Exception e)
                {
                    Trace.WriteLine(e.Message);
                }
                finally
                {
                    // Closing in finally releases the file handle even when serialization throws;
                    // the writer is still null if the failure came before it was opened.
                    if (streamWriter != null)
                    {
                        streamWriter.Close();
                    }
                }
            }

            // Reports the flag after the attempt: true when nothing was pending or the write
            // succeeded, false when changes were pending and the write threw.
            return _settingsChanged == false;
        }

        /// <summary>
        /// Reads from the same file name SaveAppSettings would choose for these arguments and
        /// returns true when the file was read or defaults were applied. Any exception, such as
        /// malformed XML, is traced and gives false; Deserialize runs before any field is copied,
        /// so a failed read leaves the current values as they were.
        /// </summary>
        public bool LoadAppSettings(string userAppDatapath, string docPathName = null)
        {
            XmlSerializer xmlSerializer = null;
            FileStream fs = null;
            bool isLoadedOK = false;
            try
            {
                string fileName = "ViewSync.config";
                // Must match the naming in SaveAppSettings exactly or a saved per-document file is
                // never found; the hash covers the exact string, so a path differing only in
                // letter case or separators maps to a different file.
                if (!string.IsNullOrEmpty(docPathName) && File.Exists(docPathName))
                {
                    fileName = GetStableHashCode(docPathName).ToString() + ".config";
                }
                xmlSerializer = new XmlSerializer(typeof(ViewSyncSettingsStorage));

                // Builds the same directory as SaveAppSettings but does not create it; a missing
                // directory simply means the file does not exist and defaults are used.
                FileInfo fileInfo = new FileInfo(Path.Combine(ViewSyncSettingsStorage.GetSettingsDirectoryPath(userAppDatapath), fileName));
                if (fileInfo.Exists)
                {
                    fs = fileInfo.OpenRead();
                    // Deserialization builds a separate instance through the constructor and its
                    // setters, so that instance gets its own dirty flag set; the copies below
                    // assign this instance's backing fields directly and do not mark it as
                    // changed.
                    ViewSyncSettingsStorage viewSyncSettingsStorage = (ViewSyncSettingsStorage)xmlSerializer.Deserialize(fs);
                    _SyncOn = viewSyncSettingsStorage.SyncOn;
                    _DoNotSyncViewsOnSheets = viewSyncSettingsStorage.DoNotSyncViewsOnSheets;
                    _Syncing3DViews = viewSyncSettingsStorage.Syncing3DViews;
                    _SyncingPlanViews = viewSyncSettingsStorage.SyncingPlanViews;
                    _SyncingElevationViews = viewSyncSettingsStorage.SyncingElevationViews;
                    _SyncingElevationsWithPlans = viewSyncSettingsStorage.SyncingElevationsWithPlans;
                    _MaintainPlanViewZValue = viewSyncSettingsStorage.MaintainPlanViewZValue;
                    _Syncing3DWithPlans = viewSyncSettingsStorage.Syncing3DWithPlans;
                    _DoNotChange3DVerticalExtents = viewSyncSettingsStorage.DoNotChange3DVerticalExtents;
                    _SyncSectionBox3D = viewSyncSettingsStorage.SyncSectionBox3D;
                    _SyncLive2Dsetting = viewSyncSettingsStorage.SyncLive2Dsetting;
                    _Live2DZoomLock = viewSyncSettingsStorage.Live2DZoomLock;
                    _Live3DZoomLock = viewSyncSettingsStorage.Live3DZoomLock;
                    _delay = viewSyncSettingsStorage.delay;
                    _LiveSectionDelay = viewSyncSettingsStorage.LiveSectionDelay;
                    _twoDNSViewName = viewSyncSettingsStorage.TwoDNSViewName;
                    _twoDEWViewName = viewSyncSettingsStorage.TwoDEWViewName;
                    _threeDSectionViewName = viewSyncSettingsStorage.ThreeDSectionViewName;
                    _ThreeDLiveZoomLevel = viewSyncSettingsStorage.ThreeDLiveZoomLevel;
                    // Reads the loaded instance's backing field directly; within the class this
                    // gives the same value as the ThreeDLiveZoomFit property.
                    _ThreeDLiveZoomFit = viewSyncSettingsStorage._ThreeDLiveZoomFit;
                    _ThreeDZoomLevel = viewSyncSettingsStorage.ThreeDZoomLevel;
                    _Live3DManuallySetCrop = viewSyncSettingsStorage.Live3DManuallySetCrop;
                    _Live2DTopPercent = viewSyncSettingsStorage.Live2DTopPercent;
                    _Live2DBottomPercent = viewSyncSettingsStorage.Live2DBottomPercent;
                    _SavedLanguage = viewSyncSettingsStorage.SavedLanguage;
                    _Live2DSectionColorArgb = viewSyncSettingsStorage.Live2DSectionColorArgb;
                    _Live2DSectionLineWeight = viewSyncSettingsStorage.Live2DSectionLineWeight;
                    isLoadedOK = true;
                }
                else
                {
                    // No file: the values below count as a successful load. The 3D zoom levels and
                    // zoom fit are not assigned here and keep whatever this instance already held.
                    // The dirty flag is not raised, so a later SaveAppSettings writes these values
                    // only if a setter changes something or saveAnyway is passed.
                    _SyncOn = false;
                    _DoNotSyncViewsOnSheets = true;
                    _Syncing3DViews = true;
                    _SyncingPlanViews = true;
                    _SyncingElevationViews = true;
                    _SyncingElevationsWithPlans = true;
                    _MaintainPlanViewZValue = true;
                    _Live3DManuallySetCrop = false;
                    _Syncing3DWithPlans = true;
                    _DoNotChange3DVerticalExtents = true;
                    _SyncSectionBox3D = false;
                    _SyncLive2Dsetting = false;
                    _Live2DZoomLock = false;
                    _Live3DZoomLock = false;
                    _delay = 1;
                    _LiveSectionDelay = 1;
                    isLoadedOK = true;

                    _twoDNSViewName = string.Empty;
                    _twoDEWViewName = string.Empty;
                    _threeDSectionViewName = string.Empty;
                    _Live2DTopPercent = 0;
                    _Live2DBottomPercent = 0;
                    _SavedLanguage = ViewSyncLanguage.ENGLISH;
                    _Live2DSectionColorArgb = -9216;
                    _Live2DSectionLineWeight = 6;
                }
            }
            catch (Exception e)
            {
                Trace.WriteLine(e.Message);
            }
            finally
            {
                // Closing in finally releases the read stream even when Deserialize throws; it is
                // null when the file did not exist or opening failed.
                if (fs != null)
                {
                    fs.Close();
                }
            }
            return isLoadedOK;
        }

        /// <summary>
        /// Joins the caller's base path with the company and application directory names; both save
        /// and load call it, so both look in the same place.
        /// </summary>
        private static string GetSettingsDirectoryPath(string userAppDatapath)
        {
            return Path.Combine(userAppDatapath, ViewSyncSettingsStorage.CompanyDirectoryName, ViewSyncSettingsStorage.ApplicationDirectoryName);
        }

        /// <summary>
        /// Deterministic hash starting at 23 and multiplying by 31 per character, so the same path
        /// gives the same file name in every run. Unchecked lets the value wrap past the int range
        /// instead of throwing, even in a checked build. Distinct paths can produce the same value
        /// and then share one settings file.
        /// </summary>
        private static int GetStableHashCode(string text)
        {
            unchecked
            {
                int hash = 23;
                foreach (char c in text)
                {
                    hash = hash * 31 + c;
                }
                return hash;
            }
        }

        /// <summary>
        /// Default false from both the constructor and the no-file branch of LoadAppSettings.
        /// </summary>
        private bool _SyncOn;
        public bool SyncOn
        {
            get
            {
                return _SyncOn;
            }
            set
            {
                // Every setter follows this pattern: only a value different from the current one
                // raises the shared dirty flag, so assigning the same value again does not cause a
                // save.
                if (value != _SyncOn)
                {
                    _settingsChanged = true;
                    _SyncOn = value;
                }
            }
        }

        private bool _DoNotSyncViewsOnSheets;
        public bool DoNotSyncViewsOnSheets
        {
            get
            {
                return _DoNotSyncViewsOnSheets;
            }
            set
            {
                if (value != _DoNotSyncViewsOnSheets)
                {
                    _settingsChanged = true;
                    _DoNotSyncViewsOnSheets = value;
                }
            }
        }

        /// <summary>
        /// Backing field for DoNotChange3DVerticalExtents, whose property appears further down;
        /// default true.
        /// </summary>
        private bool _DoNotChange3DVerticalExtents;
        private bool _Syncing3DViews;
        public bool Syncing3DViews
        {
            get
            {
                return _Syncing3DViews;
            }
            set
            {
                if (value != _Syncing3DViews)
                {
                    _settingsChanged = true;
                    _Syncing3DViews = value;
                }
            }
        }

        /// <summary>
        /// Default true, and the no-file branch of LoadAppSettings restores true.
        /// </summary>
        private bool _SyncingPlanViews;
        public bool SyncingPlanViews
        {
            get
            {
                return _SyncingPlanViews;
            }
            set
            {
                if (value != _SyncingPlanViews)
                {
                    _settingsChanged = true;
                    _SyncingPlanViews = value;
                }
            }
        }

        private bool _MaintainPlanViewZValue;
        public bool MaintainPlanViewZValue
        {
            get
            {
                return _MaintainPlanViewZValue;
            }
            set
            {
                if (value != _MaintainPlanViewZValue)
                {
                    _settingsChanged = true;
                    _MaintainPlanViewZValue = value;
                }
            }
        }

        private bool _SyncingElevationViews;
        public bool SyncingElevationViews
        {
            get
            {
                return _SyncingElevationViews;
            }
            set
            {
                if (value != _SyncingElevationViews)
                {
                    _settingsChanged = true;
                    _SyncingElevationViews = value;
                }
            }
        }

        /// <summary>
        /// Default true, like the other syncing switches set in the constructor.
        /// </summary>
        private bool _SyncingElevationsWithPlans;
        public bool SyncingElevationsWithPlans
        {
            get
            {
                return _SyncingElevationsWithPlans;
            }
            set
            {
                if (value != _SyncingElevationsWithPlans)
                {
                    _settingsChanged = true;
                    _SyncingElevationsWithPlans = value;
                }
            }
        }

        private bool _Syncing3DWithPlans;
        public bool Syncing3DWithPlans
        {
            get
            {
                return _Syncing3DWithPlans;
            }
            set
            {
                if (value != _Syncing3DWithPlans)
                {
                    _settingsChanged = true;
                    _Syncing3DWithPlans = value;
                }
            }
        }

        public bool DoNotChange3DVerticalExtents
        {
            get
            {
                return _DoNotChange3DVerticalExtents;
            }
            set
            {
                if (value != _DoNotChange3DVerticalExtents)
                {
                    _settingsChanged = true;
                    _DoNotChange3DVerticalExtents = value;
                }
            }
        }
        /// <summary>
        /// Default false, the same as the other section-box and live switches.
        /// </summary>
        private bool _SyncSectionBox3D;
        public bool SyncSectionBox3D
        {
            get
            {
                return _SyncSectionBox3D;
            }
            set
            {
                if (value != _SyncSectionBox3D)
                {
                    _settingsChanged = true;
                    _SyncSectionBox3D = value;
                }
            }
        }

        private bool _SyncLive2Dsetting;
        public bool SyncLive2Dsetting
        {
            get
            {
                return _SyncLive2Dsetting;
            }
            set
            {
                if (value != _SyncLive2Dsetting)
                {
                    _settingsChanged = true;
                    _SyncLive2Dsetting = value;
                }
            }
        }

        /// <summary>
        /// Both zoom lock fields default to false; their setters assign the field before raising
        /// the flag, the reverse of the other setters, with the same result.
        /// </summary>
        private bool _Live2DZoomLock;
        private bool _Live3DZoomLock;
        public bool Live2DZoomLock
        {
            get
            {
                return _Live2DZoomLock;
            }
            set
            {
                if (value != _Live2DZoomLock)
                {
                    _Live2DZoomLock = value;
                    _settingsChanged = true;
                }
            }
        }

        public bool Live3DZoomLock
        {
            get
            {
                return _Live3DZoomLock;
            }
            set
            {
                if (value != _Live3DZoomLock)
                {
                    _Live3DZoomLock = value;
                    _settingsChanged = true;
                }
            }
        }

        /// <summary>
        /// Default 1 with no range check, so zero or negative values are stored and saved as given.
        /// The lowercase property name is also the XML element name.
        /// </summary>
        private int _delay;
        public int delay
        {
            get
            {
                return _delay;
            }
            set
            {
                if (value != _delay)
                {
                    _settingsChanged = true;
                    _delay = value;
                }
            }
        }

        /// <summary>
        /// Default 1, with no range checking, as for delay.
        /// </summary>
        private int _LiveSectionDelay;
        public int LiveSectionDelay
        {
            get
            {
                return _LiveSectionDelay;
            }
            set
            {
                if (value != _LiveSectionDelay)
                {
                    _settingsChanged = true;
                    _LiveSectionDelay = value;
                }
            }
        }

        /// <summary>
        /// Default empty string. The != check compares strings ordinally, so a change in letter
        /// case alone counts as a change, and null differs from empty.
        /// </summary>
        private string _twoDNSViewName;
        public string TwoDNSViewName
        {
            get
            {
                return _twoDNSViewName;
            }
            set
            {
                if (value != _twoDNSViewName)
                {
                    _settingsChanged = true;
                    _twoDNSViewName = value;
                }
            }
        }

        /// <summary>
        /// Setting null writes no element for it, so the next load gives the constructor's empty
        /// string instead of null.
        /// </summary>
        private string _twoDEWViewName;
        public string TwoDEWViewName
        {
            get
            {
                return _twoDEWViewName;
            }
            set
            {
                if (value != _twoDEWViewName)
                {
                    _settingsChanged = true;
                    _twoDEWViewName = value;
                }
            }
        }

        private string _threeDSectionViewName;
        public string ThreeDSectionViewName
        {
            get
            {
                return _threeDSectionViewName;
            }
            set
            {
                if (value != _threeDSectionViewName)
                {
                    _settingsChanged = true;
                    _threeDSectionViewName = value;
                }
            }
        }

        /// <summary>
        /// Default STANDARD. A value in the file that names no member of the enum makes Deserialize
        /// throw, so the whole load fails and returns false.
        /// </summary>
        private ViewSyncZoomLevel _ThreeDLiveZoomLevel;
        public ViewSyncZoomLevel ThreeDLiveZoomLevel
        {
            get
            {
                return _ThreeDLiveZoomLevel;
            }
            set
            {
                if (value != _ThreeDLiveZoomLevel)
                {
                    _settingsChanged = true;
                    _ThreeDLiveZoomLevel = value;
                }
            }
        }

        /// <summary>
        /// Default false; LoadAppSettings copies it only when a file exists.
        /// </summary>
        private bool _ThreeDLiveZoomFit;
        public bool ThreeDLiveZoomFit
        {
            get
            {
                return _ThreeDLiveZoomFit;
            }
            set
            {
                if (value != _ThreeDLiveZoomFit)
                {
                    _settingsChanged = true;
                    _ThreeDLiveZoomFit = value;
                }
            }
        }

        /// <summary>
        /// Default false; unlike the zoom settings next to it, the no-file branch also resets it to
        /// false.
        /// </summary>
        private bool _Live3DManuallySetCrop;
        public bool Live3DManuallySetCrop
        {
            get
            {
                return _Live3DManuallySetCrop;
            }
            set
            {
                if (value != _Live3DManuallySetCrop)
                {
                    _settingsChanged = true;
                    _Live3DManuallySetCrop = value;
                }
            }
        }

        private ViewSyncZoomLevel _ThreeDZoomLevel;
        public ViewSyncZoomLevel ThreeDZoomLevel
        {
            get
            {
                return _ThreeDZoomLevel;
            }
            set
            {
                if (value != _ThreeDZoomLevel)
                {
                    _settingsChanged = true;
                    _ThreeDZoomLevel = value;
                }
            }
        }

        /// <summary>
        /// Default ENGLISH; the no-file branch of LoadAppSettings also sets it.
        /// </summary>
        private ViewSyncLanguage _SavedLanguage;
        public ViewSyncLanguage SavedLanguage
        {
            get
            {
                return _SavedLanguage;
            }
            set
            {
                if (value != _SavedLanguage)
                {
                    _settingsChanged = true;
                    _SavedLanguage = value;
                }
            }
        }

        /// <summary>
        /// Stored as given; nothing keeps it within 0 to 100. Setting NaN always raises the dirty
        /// flag, since NaN never equals itself.
        /// </summary>
        private double _Live2DTopPercent;
        public double Live2DTopPercent
        {
            get
            {
                return _Live2DTopPercent;
            }
            set
            {
                if (value != _Live2DTopPercent)
                {
                    _settingsChanged = true;
                    _Live2DTopPercent = value;
                }
            }
        }
        /// <summary>
        /// Default 0 like the top percent; the two values are saved separately and nothing checks
        /// them against each other.
        /// </summary>
        private double _Live2DBottomPercent;
        public double Live2DBottomPercent
        {
            get
            {
                return _Live2DBottomPercent;
            }
            set
            {
                if (value != _Live2DBottomPercent)
                {
                    _settingsChanged = true;
                    _Live2DBottomPercent = value;
                }
            }
        }

        /// <summary>
        /// The constructor overwrites this initializer with the equal value -9216.
        /// </summary>
        private int _Live2DSectionColorArgb = unchecked((int)0xFFFFDC00); // Gelb als Standard
        public int Live2DSectionColorArgb
        {
            get
            {
                return _Live2DSectionColorArgb;
            }
            set
            {
                if (value != _Live2DSectionColorArgb)
                {
                    _settingsChanged = true;
                    _Live2DSectionColorArgb = value;
                }
            }
        }

        /// <summary>
        /// Default 6 here and in the constructor; any int, including zero or negative, is stored as
        /// given.
        /// </summary>
        private int _Live2DSectionLineWeight = 6; // Standard Linienstärke
        public int Live2DSectionLineWeight
        {
            get
            {
                return _Live2DSectionLineWeight;
            }
            set
            {
                if (value != _Live2DSectionLineWeight)
                {
                    _settingsChanged = true;
                    _Live2DSectionLineWeight = value;
                }
            }
        }
    }
}
