/*
 * Talks to a license server with JSON over HTTP POST, and builds the device identity that goes
 * with those requests. The request and response contracts are serialized with
 * DataContractJsonSerializer under the JSON names set on each member. Each public call of
 * CloudActivationClient maps to a fixed path and goes through PostAsync, which serializes the
 * request, posts it and parses the reply. PostAsync catches any exception, and also turns an
 * unparseable reply into a response with Ok false and an explanatory Message. ClientIdentity
 * hashes the registry machine GUID, or the machine name when no GUID is readable, into a device
 * id, and reports the current Windows user name.
 */
using System;
using System.IO;
using System.Net.Http;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.Security.Principal;
using System.Text;
using System.Threading.Tasks;

namespace FemBeam.Licensing
{
    /// <summary>
    /// Body of both the activate and refresh calls. The Name values fix the JSON keys, so renaming
    /// a C# property leaves the wire format alone but changing a Name does not.
    /// </summary>
    [DataContract]
    public sealed class CloudActivationRequest
    {
        [DataMember(Name = "licenseKey")]
        public string LicenseKey { get; set; }

        [DataMember(Name = "activationId")]
        public string ActivationId { get; set; }

        [DataMember(Name = "licensedUser")]
        public string LicensedUser { get; set; }

        [DataMember(Name = "deviceId")]
        public string DeviceId { get; set; }

        [DataMember(Name = "windowsUser")]
        public string WindowsUser { get; set; }

        [DataMember(Name = "appVersion")]
        public string AppVersion { get; set; }
    }

    /// <summary>
    /// Carries the same fields as the activation request plus Days, the requested length of the
    /// offline borrow.
    /// </summary>
    [DataContract]
    public sealed class CloudBorrowOfflineRequest
    {
        [DataMember(Name = "licenseKey")]
        public string LicenseKey { get; set; }

        [DataMember(Name = "activationId")]
        public string ActivationId { get; set; }

        [DataMember(Name = "licensedUser")]
        public string LicensedUser { get; set; }

        [DataMember(Name = "deviceId")]
        public string DeviceId { get; set; }

        [DataMember(Name = "windowsUser")]
        public string WindowsUser { get; set; }

        [DataMember(Name = "appVersion")]
        public string AppVersion { get; set; }

        /// <summary>
        /// The day count is sent exactly as set; nothing on this side checks its range.
        /// </summary>
        [DataMember(Name = "days")]
        public int Days { get; set; }
    }

    /// <summary>
    /// Release sends only the key, activation and identity fields, with no Windows user or version.
    /// </summary>
    [DataContract]
    public sealed class CloudReleaseRequest
    {
        [DataMember(Name = "licenseKey")]
        public string LicenseKey { get; set; }

        [DataMember(Name = "activationId")]
        public string ActivationId { get; set; }

        [DataMember(Name = "licensedUser")]
        public string LicensedUser { get; set; }

        [DataMember(Name = "deviceId")]
        public string DeviceId { get; set; }
    }

    /// <summary>
    /// Reply shape for activate, refresh and borrow. The lease expiry stays a string because
    /// nothing here parses it.
    /// </summary>
    [DataContract]
    public sealed class CloudActivationResponse
    {
        [DataMember(Name = "ok")]
        public bool Ok { get; set; }

        [DataMember(Name = "message")]
        public string Message { get; set; }

        [DataMember(Name = "licenseText")]
        public string LicenseText { get; set; }

        [DataMember(Name = "activationId")]
        public string ActivationId { get; set; }

        [DataMember(Name = "leaseExpiresUtc")]
        public string LeaseExpiresUtc { get; set; }

        /// <summary>
        /// A reply without this key leaves the value at 0.
        /// </summary>
        [DataMember(Name = "renewAfterSeconds")]
        public int RenewAfterSeconds { get; set; }
    }

    /// <summary>
    /// Reply shape for release. It also works on the failure path because it exposes the Ok and
    /// Message properties that CreateFailedResponse sets by name.
    /// </summary>
    [DataContract]
    public sealed class CloudBasicResponse
    {
        [DataMember(Name = "ok")]
        public bool Ok { get; set; }

        [DataMember(Name = "message")]
        public string Message { get; set; }
    }

    /// <summary>
    /// Holds no state besides the resolved server URL, and each request builds its own HttpClient.
    /// </summary>
    public sealed class CloudActivationClient
    {
        private readonly string _serverUrl;

        /// <summary>
        /// The URL is resolved once here, so a later change to the environment variable does not
        /// affect an existing instance.
        /// </summary>
        public CloudActivationClient(string serverUrl)
        {
            _serverUrl = NormalizeServerUrl(serverUrl);
        }

        public Task<CloudActivationResponse> ActivateAsync(CloudActivationRequest request)
        {
            // Relative paths start with a slash and are appended to a URL whose trailing slashes
            // were stripped, which avoids a double slash.
            return PostAsync<CloudActivationRequest, CloudActivationResponse>("/api/license/activate", request);
        }

        public Task<CloudActivationResponse> RefreshAsync(CloudActivationRequest request)
        {
            return PostAsync<CloudActivationRequest, CloudActivationResponse>("/api/license/refresh", request);
        }

        public Task<CloudActivationResponse> BorrowOfflineAsync(CloudBorrowOfflineRequest request)
        {
            return PostAsync<CloudBorrowOfflineRequest, CloudActivationResponse>("/api/license/borrow", request);
        }

        public Task<CloudBasicResponse> ReleaseAsync(CloudReleaseRequest request)
        {
            return PostAsync<CloudReleaseRequest, CloudBasicResponse>("/api/license/release", request);
        }

        /// <summary>
        /// TResponse should expose writable Ok and Message properties, or a failure comes back with
        /// only default values.
        /// </summary>
        private async Task<TResponse> PostAsync<TRequest, TResponse>(string relativeUrl, TRequest request)
            where TResponse : class, new()
        {
            try
            {
                // A fresh client per call, disposed when the call ends, so no connection state is
                // kept between calls.
                using (var http = new HttpClient())
                {
                    // A timeout surfaces as an exception, which the catch below turns into a
                    // "Could not contact" message.
                    http.Timeout = TimeSpan.FromSeconds(20);
                    string json = ToJson(request);

                    using (var content = new StringContent(json, Encoding.UTF8, "application/json"))
                    {
                        // The HTTP status is never checked. If the body parses, it is returned as
                        // is, even for an error status, so the outcome comes from the body's ok
                        // and message.
                        var response = await http.PostAsync(_serverUrl + relativeUrl, content).ConfigureAwait(false);
                        string responseText = await response.Content.ReadAsStringAsync().ConfigureAwait(false);

                        // Null here means the body was empty or was not valid JSON for TResponse.
                        // An empty JSON object still parses, giving Ok false with a null Message.
                        var parsed = FromJson<TResponse>(responseText);
                        if (parsed != null)
                        {
                            return parsed;
                        }

                        // For example, a 502 whose HTML page fails to parse yields "Unexpected
                        // server response: HTTP 502" followed by that page text.
                        return CreateFailedResponse<TResponse>(
                            "Unexpected server response: HTTP " + ((int)response.StatusCode) + "\n" + responseText);
                    }
                }
            }
            catch (Exception ex)
            {
                // Network failures, timeouts and malformed URLs all end here instead of throwing
                // to the caller.
                return CreateFailedResponse<TResponse>("Could not contact license server: " + ex.Message);
            }
        }

        /// <summary>
        /// Uses reflection by property name, so one helper serves both response types without a
        /// shared base type. A property that is missing or read-only is skipped.
        /// </summary>
        private static TResponse CreateFailedResponse<TResponse>(string message)
            where TResponse : class, new()
        {
            var failed = Activator.CreateInstance<TResponse>();

            var okProperty = typeof(TResponse).GetProperty("Ok");
            if (okProperty != null && okProperty.CanWrite)
            {
                okProperty.SetValue(failed, false, null);
            }

            var messageProperty = typeof(TResponse).GetProperty("Message");
            if (messageProperty != null && messageProperty.CanWrite)
            {
                messageProperty.SetValue(failed, message, null);
            }

            return failed;
        }

        /// <summary>The licence server in use: the one given, else the FEMBEAM_LICENSE_SERVER_URL setting, else localhost.</summary>
        public string ServerUrl
        {
            get { return _serverUrl; }
        }

        /// <summary>
        /// The order is: the argument, then the environment variable, then the built-in local
        /// default. Every trailing slash is stripped, so a value ending in two slashes loses both.
        /// </summary>
        private static string NormalizeServerUrl(string serverUrl)
        {
            if (string.IsNullOrWhiteSpace(serverUrl))
            {
                serverUrl = Environment.GetEnvironmentVariable("FEMBEAM_LICENSE_SERVER_URL");
            }

            if (string.IsNullOrWhiteSpace(serverUrl))
            {
                return "http://localhost:5088";
            }

            serverUrl = serverUrl.Trim();
            while (serverUrl.EndsWith("/", StringComparison.Ordinal))
            {
                serverUrl = serverUrl.Substring(0, serverUrl.Length - 1);
            }

            return serverUrl;
        }

        /// <summary>
        /// The serializer writes UTF-8 bytes, which are decoded back into a string for
        /// StringContent.
        /// </summary>
        private static string ToJson<T>(T value)
        {
            var serializer = new DataContractJsonSerializer(typeof(T));

            using (var stream = new MemoryStream())
            {
                serializer.WriteObject(stream, value);
                return Encoding.UTF8.GetString(stream.ToArray());
            }
        }

        /// <summary>
        /// Any parse error is swallowed and returns null, so callers treat a malformed body the
        /// same as an empty one.
        /// </summary>
        private static T FromJson<T>(string json) where T : class
        {
            if (string.IsNullOrWhiteSpace(json))
            {
                return null;
            }

            try
            {
                var serializer = new DataContractJsonSerializer(typeof(T));
                using (var stream = new MemoryStream(Encoding.UTF8.GetBytes(json)))
                {
                    // The as cast also yields null if the serializer returns an unexpected type.
                    return serializer.ReadObject(stream) as T;
                }
            }
            catch
            {
                return null;
            }
        }
    }

    internal static class ClientIdentity
    {
        /// <summary>
        /// Deterministic: the same GUID always gives the same id. Changing any part of the prefix
        /// string changes the id of every machine.
        /// </summary>
        public static string GetDeviceId()
        {
            string machineGuid = ReadMachineGuid();

            string raw = "ZennoDor|FemBeam|DeviceId|v1|" + machineGuid;

            // The machine name is appended only when no GUID was read, so the id changes if a GUID
            // later becomes readable.
            if (string.IsNullOrWhiteSpace(machineGuid))
            {
                raw += "|" + Environment.MachineName;
            }

            using (var sha = System.Security.Cryptography.SHA256.Create())
            {
                // Only the first 16 of the 32 hash bytes are used below.
                byte[] hash = sha.ComputeHash(Encoding.UTF8.GetBytes(raw));
                // Sixteen bytes become 8 groups of 4 hex digits joined by 7 hyphens, giving 43
                // characters with the prefix.
                return "FBD-" + ToGroupedHex(hash, 16);
            }
        }

        /// <summary>
        /// Prefers the WindowsIdentity name. If that is unavailable or throws, it builds a
        /// domain-backslash-user string from Environment.
        /// </summary>
        public static string GetWindowsUser()
        {
            try
            {
                var identity = WindowsIdentity.GetCurrent();
                if (identity != null && !string.IsNullOrWhiteSpace(identity.Name))
                {
                    return identity.Name;
                }
            }
            catch
            {
            }

            return Environment.UserDomainName + "\\" + Environment.UserName;
        }

        /// <summary>
        /// Returns an empty string, never null, when no view yields a value, and GetDeviceId relies
        /// on that to pick its fallback.
        /// </summary>
        private static string ReadMachineGuid()
        {
            // First try the real Windows Registry view. This matches regedit.
            string value = TryReadMachineGuid(Microsoft.Win32.RegistryView.Registry64);
            if (!string.IsNullOrWhiteSpace(value))
            {
                return value;
            }

            // Fallback: try the registry view used by 32-bit processes.
            value = TryReadMachineGuid(Microsoft.Win32.RegistryView.Registry32);
            if (!string.IsNullOrWhiteSpace(value))
            {
                return value;
            }

            // Last fallback: default LocalMachine view.
            try
            {
                using (var key = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography"))
                {
                    if (key == null)
                    {
                        return "";
                    }

                    // A missing MachineGuid value converts to an empty string.
                    return Convert.ToString(key.GetValue("MachineGuid")) ?? "";
                }
            }
            catch
            {
                return "";
            }
        }

        /// <summary>
        /// Any exception, such as a denied access or an unavailable view, gives an empty string so
        /// the caller moves on to the next view.
        /// </summary>
        private static string TryReadMachineGuid(Microsoft.Win32.RegistryView view)
        {
            try
            {
                using (var baseKey = Microsoft.Win32.RegistryKey.OpenBaseKey(
                    Microsoft.Win32.RegistryHive.LocalMachine,
                    view))
                using (var key = baseKey.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography"))
                {
                    if (key == null)
                    {
                        return "";
                    }

                    return Convert.ToString(key.GetValue("MachineGuid")) ?? "";
                }
            }
            catch
            {
                return "";
            }
        }

        /// <summary>
        /// Puts a hyphen before every even index except 0, which groups two bytes (four hex digits)
        /// per block. A byteCount larger than the array is clamped. For example, bytes AB CD 01
        /// with count 3 give "ABCD-01".
        /// </summary>
        private static string ToGroupedHex(byte[] bytes, int byteCount)
        {
            var sb = new StringBuilder();
            int count = Math.Min(byteCount, bytes.Length);

            for (int i = 0; i < count; i++)
            {
                if (i > 0 && i % 2 == 0)
                {
                    sb.Append("-");
                }

                sb.Append(bytes[i].ToString("X2"));
            }

            return sb.ToString();
        }
    }
}
