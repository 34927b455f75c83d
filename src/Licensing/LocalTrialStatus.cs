using System;

namespace Solletro.Licensing
{
    /// <summary>
    /// The local trial at one moment. Without a record (Disabled) every date is DateTime.MinValue
    /// and the trial is neither active nor expired.
    /// </summary>
    public sealed class LocalTrialStatus
    {
        public static LocalTrialStatus Disabled { get; } = new LocalTrialStatus();

        private LocalTrialStatus()
        {
            FirstRunUtc = DateTime.MinValue;
            ExpiryUtc = DateTime.MinValue;
        }

        internal LocalTrialStatus(DateTime firstRunUtc, int trialLengthDays, DateTime nowUtc)
        {
            HasRecord = true;
            FirstRunUtc = firstRunUtc;
            TrialLengthDays = trialLengthDays;
            ExpiryUtc = firstRunUtc.AddDays(trialLengthDays);
            DaysElapsed = Math.Max(0, (int)Math.Floor((nowUtc - firstRunUtc).TotalDays));
            // A first run later than now (a clock set back or an edited record) does not open the
            // trial, so no date can stretch it past its length.
            IsActive = nowUtc >= firstRunUtc && nowUtc < ExpiryUtc;
            IsExpired = !IsActive;
            DaysRemaining = IsActive ? trialLengthDays - DaysElapsed : 0;
        }

        public bool HasRecord { get; }
        public DateTime FirstRunUtc { get; }
        public int TrialLengthDays { get; }
        public int DaysElapsed { get; }
        public int DaysRemaining { get; }
        public DateTime ExpiryUtc { get; }
        public bool IsActive { get; }
        public bool IsExpired { get; }
    }
}
