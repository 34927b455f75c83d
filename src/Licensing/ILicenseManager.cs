using System.Threading.Tasks;

namespace Solletro.Licensing
{
    public interface ILicenseManager
    {
        /// <summary>
        /// True only after the licence server has confirmed the key, on activation or on the last
        /// ReloadLicense.
        /// </summary>
        bool IsPro { get; }

        string ProductDisplayName { get; }
        string CheckoutUrl { get; }
        string FastSpringProductId { get; }

        /// <summary>
        /// Checks the stored key with the licence server again. It blocks while the server answers.
        /// </summary>
        LicenseInfo ReloadLicense();

        Task<LicenseOperationResult> ActivateLicenseAsync(string licenseKey);

        LicenseOperationResult DeactivateLicense();
    }
}
