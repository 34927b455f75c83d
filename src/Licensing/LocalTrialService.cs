using System;
using System.Globalization;
using System.IO;
using Pelogic.Logging;

namespace Solletro.Licensing
{
    public static class LocalTrialService
    {
        /// <summary>
        /// Reads the user's first-run record, writing it on the first call, and returns the trial
        /// status now. The record is
        /// %LOCALAPPDATA%\{CompanyName}\{ApplicationName}\{LocalTrialStorageScope}.trial. A record
        /// that cannot be read or written gives no trial at all, so an unwritable folder or an
        /// altered record cannot start a fresh trial.
        /// </summary>
        public static LocalTrialStatus LoadOrCreateStatus(SolletroLicenseManagerOptions options)
        {
            if (options == null)
                throw new ArgumentNullException(nameof(options));

            IPelogicLogger logger = options.Logger ?? NullPelogicLogger.Instance;
            try
            {
                string recordPath = Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                    options.CompanyName ?? string.Empty,
                    options.ApplicationName ?? string.Empty,
                    options.LocalTrialStorageScope + ".trial");
                DateTime nowUtc = DateTime.UtcNow;
                DateTime firstRunUtc = nowUtc;

                if (!File.Exists(recordPath))
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(recordPath));
                    File.WriteAllText(recordPath, firstRunUtc.ToString("o", CultureInfo.InvariantCulture));
                    logger.Normal("[ViewSync][Licensing] Local trial first run recorded in " + recordPath);
                }
                else if (!DateTime.TryParse(File.ReadAllText(recordPath).Trim(), CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out firstRunUtc))
                {
                    // An altered record must not start the trial again.
                    logger.Error("[ViewSync][Licensing] The local trial record in " + recordPath + " is unreadable; no trial is granted.");
                    return LocalTrialStatus.Disabled;
                }

                return BuildStatusSnapshot(firstRunUtc.ToUniversalTime(), options.LocalTrialDurationDays, nowUtc);
            }
            catch (Exception exception)
            {
                logger.Error(exception, "[ViewSync][Licensing] The local trial record could not be read or written; no trial is granted.");
                return LocalTrialStatus.Disabled;
            }
        }

        public static LocalTrialStatus BuildStatusSnapshot(DateTime firstRunUtc, int trialLengthDays, DateTime nowUtc)
        {
            return new LocalTrialStatus(firstRunUtc, trialLengthDays, nowUtc);
        }
    }
}
