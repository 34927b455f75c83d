/*
 * Keeps the Pro state by asking a licence server over HTTP and caching the answer in _license,
 * which IsPro reads. ReloadLicense reads the key saved in the storage file and, when there is one,
 * validates it synchronously. ActivateLicenseAsync trims and validates a typed key, and writes it
 * to that file only after the server accepts it. DeactivateLicense deletes the file. Both
 * validating paths go through ValidateKeyAsync, which posts a JSON:API request and uses ReadMeta
 * and ReadText to turn the answer into a yes or no plus a message. Network, file and parsing
 * failures in these methods are caught and become a logged message or a failed result rather than
 * an exception.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using Pelogic.Logging;

namespace Solletro.Licensing
{
    /// <summary>
    /// Pro comes only from the licence server: a key is stored after the server called it valid,
    /// and a stored key counts again only after the server confirms it on the next ReloadLicense.
    /// The check is the server's "validate key" action: the key and the product are posted, and
    /// meta.valid, meta.detail and meta.code are read from the answer.
    /// </summary>
    public sealed class SolletroLicenseManager : ILicenseManager
    {
        /// <summary>
        /// Prefixed to every message this class logs, so its lines can be picked out in a shared
        /// log.
        /// </summary>
        private const string LogPrefix = "[ViewSync][Licensing] ";
        /// <summary>
        /// Sent both as the content type of the request body and in the Accept header.
        /// </summary>
        private const string JsonApiMediaType = "application/vnd.api+json";

        /// <summary>
        /// ReloadLicense runs at host startup, so a silent server must not hold it for long.
        /// </summary>
        private static readonly HttpClient Http = new HttpClient { Timeout = TimeSpan.FromSeconds(15) };

        private readonly SolletroLicenseManagerOptions _options;
        /// <summary>
        /// Never null after construction, so the logging calls below need no null checks.
        /// </summary>
        private readonly IPelogicLogger _logger;
        /// <summary>
        /// The cached result that IsPro reads. It starts unlicensed and is replaced only by
        /// ReloadLicense, by ActivateLicenseAsync once a key is accepted and stored, and by
        /// DeactivateLicense once the file is removed.
        /// </summary>
        private LicenseInfo _license = LicenseInfo.Unlicensed;

        public SolletroLicenseManager(SolletroLicenseManagerOptions options)
        {
            _options = options ?? throw new ArgumentNullException(nameof(options));
            _logger = options.Logger ?? NullPelogicLogger.Instance;
        }

        /// <summary>
        /// Reads only the cached _license and never contacts the server, so its value changes only
        /// when one of the three public methods replaces that cache.
        /// </summary>
        public bool IsPro => _license.IsValid && _license.LicenseType == LicenseType.Pro;
        public string ProductDisplayName => _options.ProductDisplayName ?? string.Empty;
        public string CheckoutUrl => _options.FastSpringCheckoutUrl ?? string.Empty;
        public string FastSpringProductId => _options.FastSpringProductId ?? string.Empty;

        /// <summary>
        /// Null options become empty strings, so with neither set the path is empty. File.Exists
        /// then reports false, which reads as no stored key.
        /// </summary>
        private string StorageFilePath =>
            Path.Combine(_options.StorageDirectoryPath ?? string.Empty, _options.StorageFileName ?? string.Empty);

        public LicenseInfo ReloadLicense()
        {
            // Null means missing, blank or unreadable, and all three end as unlicensed without a
            // request to the server.
            string licenseKey = ReadStoredKey();
            if (licenseKey == null)
            {
                _logger.Info(LogPrefix + "No stored license key; the license is not Pro.");
                // The assignment also yields the value, so the cache and the returned result
                // always match.
                return _license = LicenseInfo.Unlicensed;
            }

            // Every await inside ends with ConfigureAwait(false), so blocking here on the UI
            // thread cannot deadlock.
            (bool isValid, string reason) = ValidateKeyAsync(licenseKey).GetAwaiter().GetResult();
            // A refusal and an unreachable server are treated alike: the key stays in its file,
            // but the session is not Pro until a later reload confirms it.
            if (!isValid)
                _logger.Normal(LogPrefix + "The stored license key was not confirmed; the license is not Pro. " + reason);

            return _license = isValid ? LicenseInfo.ConfirmedPro : LicenseInfo.Unlicensed;
        }

        public async Task<LicenseOperationResult> ActivateLicenseAsync(string licenseKey)
        {
            // Null and surrounding whitespace are removed first, so "  ABC " is checked and stored
            // as "ABC". A blank entry fails before any request is sent.
            string key = (licenseKey ?? string.Empty).Trim();
            if (key.Length == 0)
                return new LicenseOperationResult(false, "No license key was entered.");

            (bool isValid, string reason) = await ValidateKeyAsync(key).ConfigureAwait(false);
            // A key is written to disk only after the server accepts it, so a refused key never
            // replaces a stored one.
            if (!isValid)
            {
                _logger.Normal(LogPrefix + "Activation failed. " + reason);
                return new LicenseOperationResult(false, reason);
            }

            try
            {
                // Creates the folder if needed. A null or invalid path, like any other write
                // error, lands in the catch below.
                Directory.CreateDirectory(_options.StorageDirectoryPath);
                File.WriteAllText(StorageFilePath, key);
            }
            catch (Exception exception)
            {
                // The server accepted the key, but _license is left as it was, so the session is
                // not Pro until the key can be saved.
                _logger.Error(exception, LogPrefix + "The accepted license key could not be stored.");
                return new LicenseOperationResult(false, "The license key was accepted but could not be stored: " + exception.Message);
            }

            // Set only after the write succeeded, which keeps Pro in step with the stored file.
            _license = LicenseInfo.ConfirmedPro;
            _logger.Normal(LogPrefix + "License activated and stored in " + StorageFilePath);
            return new LicenseOperationResult(true, "License activated.");
        }

        public LicenseOperationResult DeactivateLicense()
        {
            try
            {
                // A missing file is not an error, so deactivating twice succeeds both times.
                if (File.Exists(StorageFilePath))
                    File.Delete(StorageFilePath);
            }
            catch (Exception exception)
            {
                _logger.Error(exception, LogPrefix + "The stored license key could not be removed.");
                return new LicenseOperationResult(false, "The stored license key could not be removed: " + exception.Message);
            }

            // Reached only once the file is gone. If deletion throws, the current license stays as
            // it was.
            _license = LicenseInfo.Unlicensed;
            _logger.Normal(LogPrefix + "License deactivated; the stored key was removed.");
            return new LicenseOperationResult(true, "License deactivated.");
        }

        private string ReadStoredKey()
        {
            try
            {
                // The text read is trimmed, matching the trim done before storing, so trailing
                // line breaks in the file do not become part of the key.
                string storedKey = File.Exists(StorageFilePath) ? File.ReadAllText(StorageFilePath).Trim() : string.Empty;
                return storedKey.Length == 0 ? null : storedKey;
            }
            catch (Exception exception)
            {
                _logger.Error(exception, LogPrefix + "The stored license key could not be read.");
                // Read errors are logged and then treated like a missing key.
                return null;
            }
        }

        /// <summary>
        /// Returns true only for an answer whose meta.valid is true. Otherwise the reason says
        /// what the server answered, or why it could not be asked.
        /// </summary>
        private async Task<(bool IsValid, string Reason)> ValidateKeyAsync(string licenseKey)
        {
            // With ApiBaseUrl ending in "/v1/" and AccountId "a b", this builds
            // "/v1/accounts/a%20b/licenses/actions/validate-key". The slash is trimmed and the
            // account id is escaped.
            string url = (_options.ApiBaseUrl ?? string.Empty).TrimEnd('/') + "/accounts/" +
                Uri.EscapeDataString(_options.AccountId ?? string.Empty) + "/licenses/actions/validate-key";
            var serializer = new JavaScriptSerializer();
            // Produces {"meta":{"key":...,"scope":{"product":...}}}, and a null ProductId is sent
            // as JSON null.
            string body = serializer.Serialize(new { meta = new { key = licenseKey, scope = new { product = _options.ProductId } } });

            try
            {
                using (var request = new HttpRequestMessage(HttpMethod.Post, url))
                {
                    request.Content = new StringContent(body, Encoding.UTF8, JsonApiMediaType);
                    request.Headers.Accept.ParseAdd(JsonApiMediaType);
                    // Without a token, no Authorization header is sent at all.
                    if (!string.IsNullOrWhiteSpace(_options.ProductToken))
                        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", _options.ProductToken);

                    using (HttpResponseMessage response = await Http.SendAsync(request).ConfigureAwait(false))
                    {
                        // The body is read whatever the status, so a meta detail sent along with
                        // an error status is still reported.
                        string answer = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                        Dictionary<string, object> meta = ReadMeta(serializer, answer);
                        // Success needs a 2xx status and meta.valid equal to the JSON boolean
                        // true. A string "true", a missing field, or meta that is not an object
                        // all count as a refusal.
                        if (response.IsSuccessStatusCode && meta != null && meta.TryGetValue("valid", out object valid) && valid is bool isValid && isValid)
                            return (true, "The license server confirmed the key.");

                        string detail = ReadText(meta, "detail");
                        string code = ReadText(meta, "code");
                        // With no string detail, the status is reported instead, for example
                        // "(HTTP 401 Unauthorized)."
                        if (detail == null)
                            return (false, "The license server did not accept the key (HTTP " + (int)response.StatusCode + " " + response.ReasonPhrase + ").");

                        // A detail "expired" with code "EXPIRED" gives "...refused the key:
                        // expired (EXPIRED)." Without a code, the message just ends with a full
                        // stop.
                        return (false, "The license server refused the key: " + detail + (code == null ? "." : " (" + code + ")."));
                    }
                }
            }
            catch (Exception exception)
            {
                // Covers timeouts as well as connection and name-resolution errors.
                // GetBaseException takes the innermost exception, so its message names the
                // underlying cause.
                return (false, "The license server at " + url + " could not be reached: " + exception.GetBaseException().Message);
            }
        }

        private static Dictionary<string, object> ReadMeta(JavaScriptSerializer serializer, string answer)
        {
            try
            {
                // JavaScriptSerializer returns a Dictionary for a JSON object. An array, a scalar,
                // a missing meta or a meta that is not an object all yield null.
                return serializer.DeserializeObject(answer) is Dictionary<string, object> root && root.TryGetValue("meta", out object meta)
                    ? meta as Dictionary<string, object>
                    : null;
            }
            catch (Exception)
            {
                // An answer that is not JSON confirms nothing.
                return null;
            }
        }

        private static string ReadText(Dictionary<string, object> meta, string name)
        {
            // A value that is not a string, such as a numeric code, reads as null, the same as a
            // missing name.
            return meta != null && meta.TryGetValue(name, out object value) ? value as string : null;
        }
    }
}
