// Stands in for the licence server (the Keygen API) that Solletro.Licensing.SolletroLicenseManager
// asks whether a key is valid. It runs on this machine without the network and refuses every key.

using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;
using System.Threading.Tasks;
using System.Web.Script.Serialization;

namespace LicenseServer
{
    /// <summary>
    /// Listens on http://127.0.0.1:{port}/ and answers each POST to
    /// .../accounts/{account}/licenses/actions/validate-key with meta.valid = false and a detail
    /// built from the request. Any other request gets 404. Point the manager's ApiBaseUrl at
    /// ApiBaseUrl.
    /// </summary>
    public sealed class RefusingLicenseServer : IDisposable
    {
        private const string ValidateKeyPath = "/licenses/actions/validate-key";

        private readonly HttpListener _listener = new HttpListener();

        public RefusingLicenseServer(int port)
        {
            ApiBaseUrl = "http://127.0.0.1:" + port + "/v1";
            _listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
        }

        public string ApiBaseUrl { get; }

        public void Start()
        {
            _listener.Start();
            Task.Run(() => ServeAsync());
        }

        public void Stop()
        {
            if (_listener.IsListening)
                _listener.Stop();
        }

        public void Dispose()
        {
            Stop();
            _listener.Close();
        }

        private async Task ServeAsync()
        {
            while (_listener.IsListening)
            {
                HttpListenerContext context;
                try
                {
                    context = await _listener.GetContextAsync().ConfigureAwait(false);
                }
                catch (Exception)
                {
                    // Stop or Dispose ends the wait with an exception; the loop ends with it.
                    return;
                }

                try
                {
                    Answer(context);
                }
                catch (Exception exception)
                {
                    // Aborting drops the connection, so the caller fails at once instead of
                    // waiting for its timeout.
                    Console.Error.WriteLine("License server stand-in: " + exception.Message);
                    context.Response.Abort();
                }
            }
        }

        private static void Answer(HttpListenerContext context)
        {
            HttpListenerRequest request = context.Request;
            string path = request.Url.AbsolutePath;
            int accountsIndex = path.IndexOf("/accounts/", StringComparison.Ordinal);
            if (request.HttpMethod != "POST" || accountsIndex < 0 || !path.EndsWith(ValidateKeyPath, StringComparison.Ordinal))
            {
                Write(context.Response, 404, new { errors = new[] { new { title = "Not found", detail = "No such route: " + request.HttpMethod + " " + path } } });
                return;
            }

            string account = Uri.UnescapeDataString(path.Substring(accountsIndex + "/accounts/".Length, path.Length - ValidateKeyPath.Length - accountsIndex - "/accounts/".Length));
            string body;
            using (var reader = new StreamReader(request.InputStream, Encoding.UTF8))
                body = reader.ReadToEnd();

            var serializer = new JavaScriptSerializer();
            Dictionary<string, object> meta = null;
            try
            {
                meta = (serializer.DeserializeObject(body) as Dictionary<string, object>)?["meta"] as Dictionary<string, object>;
            }
            catch (Exception)
            {
                // A body that is not JSON has no key; it is refused like any other.
            }

            string key = meta != null && meta.TryGetValue("key", out object keyValue) ? keyValue as string : null;
            string product = meta != null && meta.TryGetValue("scope", out object scope) && scope is Dictionary<string, object> scopeValues &&
                scopeValues.TryGetValue("product", out object productValue) ? productValue as string : null;

            string detail = string.IsNullOrEmpty(key)
                ? "no license key was given"
                : "key ending '" + key.Substring(Math.Max(0, key.Length - 4)) + "' is not a valid license for product '" + product + "' in account '" + account + "' (this stand-in server refuses every key)";
            Write(context.Response, 200, new { data = (object)null, meta = new { valid = false, detail, code = string.IsNullOrEmpty(key) ? "KEY_MISSING" : "NOT_FOUND" } });
        }

        private static void Write(HttpListenerResponse response, int statusCode, object answer)
        {
            byte[] bytes = Encoding.UTF8.GetBytes(new JavaScriptSerializer().Serialize(answer));
            response.StatusCode = statusCode;
            response.ContentType = "application/vnd.api+json";
            response.ContentLength64 = bytes.Length;
            response.OutputStream.Write(bytes, 0, bytes.Length);
            response.Close();
        }
    }
}
