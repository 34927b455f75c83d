namespace Solletro.Licensing
{
    public enum LicenseType
    {
        Free,
        Pro
    }

    public sealed class LicenseInfo
    {
        internal static readonly LicenseInfo Unlicensed = new LicenseInfo(false, LicenseType.Free);
        internal static readonly LicenseInfo ConfirmedPro = new LicenseInfo(true, LicenseType.Pro);

        private LicenseInfo(bool isValid, LicenseType licenseType)
        {
            IsValid = isValid;
            LicenseType = licenseType;
        }

        public bool IsValid { get; }
        public LicenseType LicenseType { get; }
    }

    public sealed class LicenseOperationResult
    {
        internal LicenseOperationResult(bool isSuccess, string message)
        {
            IsSuccess = isSuccess;
            Message = message;
        }

        public bool IsSuccess { get; }

        /// <summary>
        /// Says what happened, and for a failure why, in words the licence dialog shows as they are.
        /// </summary>
        public string Message { get; }
    }
}
