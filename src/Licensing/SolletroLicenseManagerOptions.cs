using Pelogic.Logging;

namespace Solletro.Licensing
{
    public sealed class SolletroLicenseManagerOptions
    {
        public string ApplicationName { get; set; }
        public string CompanyName { get; set; }

        /// <summary>
        /// The licence server's account, the token sent as the bearer credential, and the product
        /// a key must be valid for.
        /// </summary>
        public string AccountId { get; set; }
        public string ProductToken { get; set; }
        public string ProductId { get; set; }

        public string ProductDisplayName { get; set; }

        /// <summary>
        /// The licence server's API root; the key check is posted to
        /// {ApiBaseUrl}/accounts/{AccountId}/licenses/actions/validate-key.
        /// </summary>
        public string ApiBaseUrl { get; set; } = "https://api.keygen.sh/v1";

        public string FastSpringProductId { get; set; }
        public string FastSpringStoreUrl { get; set; }
        public string FastSpringCheckoutUrl { get; set; }

        /// <summary>
        /// Where an accepted key is kept. The local trial does not use these: its record lives
        /// under the user's local application data (see LocalTrialService).
        /// </summary>
        public string StorageDirectoryPath { get; set; }
        public string StorageFileName { get; set; }

        public int LocalTrialDurationDays { get; set; } = 30;
        public string LocalTrialStorageScope { get; set; }

        public IPelogicLogger Logger { get; set; }
    }
}
