/*
 * Keeps the client's login and license state for an account on an HTTP portal. The static
 * constructor reads a base URL, an RSA public key in XML and an optional portal URL from an
 * embedded JSON resource. It then tries to restore a saved access token and account id from a
 * protected file. RegisterDeviceAsync and RefreshLicenseAsync fetch signed license terms through
 * SendApiRequestAsync and pass them to VerifyLicenseToken, which checks the signature and the time
 * window before caching the terms that Premium reads. ClearSession wipes that state and the saved
 * file, and the registered handlers run after each state change.
 */
using StringTables;
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;

namespace App
{
    public static class LicenseManager
    {
        /// <summary>
        /// Used both to parse responses and to build request bodies, and MaxJsonLength caps JSON at
        /// 1 MiB.
        /// </summary>
        private static readonly JavaScriptSerializer serializer;

        /// <summary>
        /// One client serves every request. Redirects are not followed and each call times out
        /// after 20 seconds.
        /// </summary>
        private static readonly HttpClient httpClient;
        private static string baseUrl;
        private static string publicKeyXml;
        private static string accessToken;
        private static string portalUrlOverride;

        /// <summary>
        /// These four fields feed Premium. verifiedAt is a Stopwatch timestamp, so the elapsed-time
        /// part of that check does not depend on the system clock.
        /// </summary>
        private static DateTime licenseExpiry;
        private static bool premiumFlag;
        private static long verifiedAt;
        private static double validitySeconds;

        public static string AccountId;

        private static Action stateChanged;
        public static long LicenseId;
        public static bool IsLifetime;

        /// <summary>
        /// Lock-free add: if another thread swapped the delegate between the read and the write,
        /// CompareExchange returns that newer value and the loop retries from it.
        /// </summary>
        public static void AddStateChangedHandler(Action handler)
        {
            Action current = stateChanged, seen;
            do
            {
                seen = current;
                current = Interlocked.CompareExchange(ref stateChanged, (Action)Delegate.Combine(seen, handler), seen);
            } while (!ReferenceEquals(current, seen));
        }

        /// <summary>
        /// Same retry loop as the add. Removing a handler that was never added leaves the delegate
        /// unchanged.
        /// </summary>
        public static void RemoveStateChangedHandler(Action handler)
        {
            Action current = stateChanged, seen;
            do
            {
                seen = current;
                current = Interlocked.CompareExchange(ref stateChanged, (Action)Delegate.Remove(seen, handler), seen);
            } while (!ReferenceEquals(current, seen));
        }

        /// <summary>
        /// A per-user folder under LocalApplicationData that holds the session file and the device
        /// id file.
        /// </summary>
        private static string Folder
        {
            get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), StringPool.Text000()); }
        }

        /// <summary>
        /// Uses the configured override when it is non-empty; otherwise the base URL plus a fixed
        /// suffix.
        /// </summary>
        public static string PortalUrl { get { return string.IsNullOrEmpty(portalUrlOverride) ? baseUrl + StringPool.Text173() : portalUrlOverride; } }

        /// <summary>
        /// Runs once before first use. Only the session restore is wrapped in try, so reading the
        /// embedded config resource must succeed.
        /// </summary>
        static LicenseManager()
        {
            serializer = new JavaScriptSerializer { MaxJsonLength = 1024 * 1024 };
            httpClient = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false }) { Timeout = TimeSpan.FromSeconds(20) };
            licenseExpiry = DateTime.MinValue;
            AccountId = StringPool.Text127();
            // The OR adds TLS 1.2 and keeps any protocols already enabled.
            ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12;
            using (Stream stream = Assembly.GetExecutingAssembly().GetManifestResourceStream(StringPool.Text174()))
            using (StreamReader reader = new StreamReader(stream))
            {
                var config = ParseJson(reader.ReadToEnd());
                // Trailing slashes are removed because request paths are appended directly to
                // baseUrl.
                baseUrl = GetStringValue(config, StringPool.Text175()).TrimEnd('/'); publicKeyXml = GetStringValue(config, StringPool.Text176());
                portalUrlOverride = GetStringValue(config, StringPool.Text177());
            }
            try
            {
                // Any failure here, such as a missing file, a failed unprotect or bad JSON, is
                // swallowed. accessToken then stays null and LoggedIn is false.
                var session = ParseJson(Encoding.UTF8.GetString(SecureStorage.UnprotectBytes(File.ReadAllBytes(Path.Combine(Folder, StringPool.Text178())))));
                accessToken = GetStringValue(session, StringPool.Text179()); AccountId = GetStringValue(session, StringPool.Text180());
            }
            catch { }
        }

        public static bool Configured
        {
            // Needs an absolute URI with one specific scheme and a non-empty public key.
            get { Uri uri; return Uri.TryCreate(baseUrl, UriKind.Absolute, out uri) && uri.Scheme == StringPool.Text181() && publicKeyXml.Length > 0; }
        }

        // Login state only — no timers or network traffic.
        public static bool LoggedIn { get { return !string.IsNullOrEmpty(accessToken); } }

        public static bool Premium
        {
            // True only while all three hold. For example, if the terms were verified with 90
            // seconds left, validitySeconds is 90 and this returns false 90 seconds later until
            // the next verification.
            get { return premiumFlag && DateTime.UtcNow < licenseExpiry && (double)(System.Diagnostics.Stopwatch.GetTimestamp() - verifiedAt) / System.Diagnostics.Stopwatch.Frequency < validitySeconds; }
        }

        public static Dictionary<string, object> ParseJson(string json)
        {
            return serializer.Deserialize<Dictionary<string, object>>(json);
        }

        public static string GetStringValue(Dictionary<string, object> values, string key)
        {
            object value;
            // A missing key or a null value yields the same default that AccountId gets when there
            // is no session.
            return values.TryGetValue(key, out value) && value != null ? Convert.ToString(value) : StringPool.Text127();
        }

        /// <summary>
        /// Converts base64url to standard base64 and pads it. For example, a length of 6 gives
        /// (6+3)/4*4 = 8, so two '=' are added.
        /// </summary>
        private static byte[] DecodeBase64Url(string text)
        {
            text = text.Replace('-', '+').Replace('_', '/');
            return Convert.FromBase64String(text.PadRight((text.Length + 3) / 4 * 4, '='));
        }

        // Verifies the portal's signed terms and caches the granted limits.
        public static void VerifyLicenseToken(Dictionary<string, object> response)
        {
            // The signature covers the ASCII bytes of the still-encoded payload, so it is checked
            // before the payload is decoded.
            string payload = GetStringValue(response, StringPool.Text182());
            using (RSACryptoServiceProvider rsa = new RSACryptoServiceProvider())
            {
                rsa.FromXmlString(publicKeyXml);
                if (!rsa.VerifyData(Encoding.ASCII.GetBytes(payload), CryptoConfig.MapNameToOID(StringPool.Text183()), DecodeBase64Url(GetStringValue(response, StringPool.Text184())))) throw new Exception(StringPool.Text185());
            }
            var terms = ParseJson(Encoding.UTF8.GetString(DecodeBase64Url(payload)));
            // Both timestamps are milliseconds since the Unix epoch in UTC.
            DateTime epoch = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc), expiresAt = epoch.AddMilliseconds(Convert.ToDouble(terms[StringPool.Text186()])), issuedAt = epoch.AddMilliseconds(Convert.ToDouble(terms[StringPool.Text187()]));
            // Accepts only terms that are not yet expired, were issued no more than one minute in
            // the future and span at most three minutes.
            if (expiresAt > DateTime.UtcNow && issuedAt <= DateTime.UtcNow.AddMinutes(1) && expiresAt - issuedAt <= TimeSpan.FromMinutes(3))
            {
                licenseExpiry = expiresAt;
                verifiedAt = System.Diagnostics.Stopwatch.GetTimestamp();
                // Capped at 120 seconds. Expiry 150 seconds away gives 120; expiry 45 seconds away
                // gives 45.
                validitySeconds = Math.Min(120, (expiresAt - DateTime.UtcNow).TotalSeconds);
            }
            else throw new Exception(StringPool.Text188());
            // These are assigned only after both checks pass, so when an exception is thrown the
            // previous values are kept.
            premiumFlag = Convert.ToBoolean(terms[StringPool.Text189()]);
            LicenseId = Convert.ToInt64(terms[StringPool.Text190()]);
            // The lifetime key is optional, and its absence means false.
            IsLifetime = terms.ContainsKey(StringPool.Text191()) && Convert.ToBoolean(terms[StringPool.Text191()]);
            if (stateChanged != null) stateChanged();
        }

        public static async Task<Dictionary<string, object>> SendApiRequestAsync(string path, string method = "GET", object body = null, bool useAuth = true)
        {
            // Fails before any network work when the configuration is incomplete.
            if (!Configured) throw new Exception(StringPool.Text259());
            using (HttpRequestMessage request = new HttpRequestMessage(new HttpMethod(method), baseUrl + path))
            {
                // The token is captured so that a later 401 clears the session only if that same
                // token is still current.
                string token = useAuth && LoggedIn ? accessToken : null;
                if (token != null) request.Headers.TryAddWithoutValidation(StringPool.Text260(), StringPool.Text261() + token);
                if (body != null) request.Content = new StringContent(serializer.Serialize(body), Encoding.UTF8, StringPool.Text262());
                // ResponseHeadersRead: validate payload size before buffering
                // the body.
                using (HttpResponseMessage response = await httpClient.SendAsync(request, HttpCompletionOption.ResponseHeadersRead))
                {
                    // ContentLength can be absent, and then this comparison is false, so the text
                    // length is checked again after reading.
                    if (response.Content.Headers.ContentLength > 1024 * 1024) throw new Exception(StringPool.Text263());
                    string text = await response.Content.ReadAsStringAsync();
                    if (text.Length > 1024 * 1024) throw new Exception(StringPool.Text263());
                    // The body is parsed before the status check so an error message can be taken
                    // from it, which means error bodies must also be JSON.
                    var result = ParseJson(text);
                    if (!response.IsSuccessStatusCode)
                    {
                        // A request that ran with an older token cannot wipe a newer login.
                        if (response.StatusCode == HttpStatusCode.Unauthorized && token != null && token == accessToken) ClearSession();
                        throw new Exception(GetStringValue(result, StringPool.Text264()));
                    }
                    return result;
                }
            }
        }

        public static async Task RegisterDeviceAsync(string code, string state, bool useTrialEndpoint)
        {
            Directory.CreateDirectory(Folder); string devicePath = Path.Combine(Folder, StringPool.Text265());
            // The device id is created once and reused on later registrations.
            if (!File.Exists(devicePath)) File.WriteAllText(devicePath, Guid.NewGuid().ToString(StringPool.Text163()));
            // Sent without authorization, because registration is what produces the token.
            var result = await SendApiRequestAsync(useTrialEndpoint ? StringPool.Text267() : StringPool.Text266(), StringPool.Text268(), new { code = code, state = state, device = File.ReadAllText(devicePath), platform = StringPool.Text269(), device_name = Environment.MachineName }, false);
            // The license object is verified before the token is stored, so if verification
            // throws, no new token is kept or saved.
            VerifyLicenseToken((Dictionary<string, object>)result[StringPool.Text270()]); accessToken = GetStringValue(result, StringPool.Text179()); AccountId = GetStringValue(result, StringPool.Text180());
            // Written to the same file path the static constructor reads at startup.
            File.WriteAllBytes(Path.Combine(Folder, StringPool.Text178()), SecureStorage.ProtectBytes(Encoding.UTF8.GetBytes(serializer.Serialize(new { t = accessToken, p = AccountId }))));
            if (stateChanged != null) stateChanged();
        }

        /// <summary>
        /// Does nothing when the configuration is incomplete or no one is logged in.
        /// </summary>
        public static async Task RefreshLicenseAsync() { if (Configured && LoggedIn) VerifyLicenseToken(await SendApiRequestAsync(StringPool.Text271(), StringPool.Text272())); }
        /// <summary>
        /// Resets every cached license field, deletes the session file and then notifies the
        /// handlers.
        /// </summary>
        private static void ClearSession()
        { accessToken = null; AccountId = StringPool.Text127(); LicenseId = 0; premiumFlag = false; IsLifetime = false; licenseExpiry = DateTime.MinValue; string sessionPath = Path.Combine(Folder, StringPool.Text178()); if (File.Exists(sessionPath)) File.Delete(sessionPath); if (stateChanged != null) stateChanged(); }
        public static async Task LogoutAsync()
        {
            // The finally block clears the local session even if the server call fails.
            try { if (Configured && LoggedIn) await SendApiRequestAsync(StringPool.Text273(), StringPool.Text268(), new { }); }
            finally { ClearSession(); }
        }
    }
}
