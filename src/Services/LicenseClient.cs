/*
 * Activates a license key against a remote HTTP endpoint and caches the result locally.
 * ActivateAsync posts the trimmed key, a hardware ID and the app version as JSON, and turns
 * network, timeout and parse failures into an ActivationResponse with Valid false instead of
 * throwing. The hardware ID is a SHA-256 hex hash of the machine name, OS version string, bitness
 * and C: volume serial. SaveCache encrypts the key and validity dates with DPAPI for the current
 * Windows user. LoadCache reverses that and returns null when the file is missing or unreadable.
 */
using System;
using System.IO;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;

namespace PelsaTor.Services
{
    public static class LicenseClient
    {
        private const string ApiUrl  = "https://activation.example/api/activate.php";
        private const string AppVersion = "2.0.0";

        private static readonly HttpClient _http;
        /// <summary>
        /// Reading ignores property-name case, and null properties are omitted when writing.
        /// </summary>
        private static readonly JsonSerializerOptions _json;

        static LicenseClient()
        {
            _json = new JsonSerializerOptions
            {
                WriteIndented        = false,
                PropertyNameCaseInsensitive = true,
                DefaultIgnoreCondition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull
            };

            // This setting is process-wide, so it affects every connection in the process, not
            // just this client.
            System.Net.ServicePointManager.SecurityProtocol =
                System.Net.SecurityProtocolType.Tls11 | System.Net.SecurityProtocolType.Tls12;

            // Exceeding the 15-second timeout surfaces as TaskCanceledException, which
            // ActivateAsync catches.
            _http = new HttpClient { Timeout = TimeSpan.FromSeconds(15) };
            _http.DefaultRequestHeaders.Add("User-Agent", "PelsaTor/" + AppVersion);
        }

        // ─── Текущий ключ ─────────────────────────────────────────
        public static string CurrentKey { get; set; }

        // ─── Генерация Hardware ID ────────────────────────────────
        public static string GetHwId()
        {
            // PC имя + ОС + серийник диска C:
            var raw = Environment.MachineName
                    + "|" + Environment.OSVersion.VersionString
                    + "|" + (Environment.Is64BitOperatingSystem ? "x64" : "x86")
                    + "|" + GetVolumeSerial("C");

            // The 32-byte digest becomes 64 lowercase hex characters once BitConverter's dashes
            // are removed.
            using (var sha = SHA256.Create())
            {
                var bytes = sha.ComputeHash(Encoding.UTF8.GetBytes(raw));
                return BitConverter.ToString(bytes).Replace("-", "").ToLowerInvariant();
            }
        }

        [DllImport("kernel32.dll", CharSet = CharSet.Auto)]
        private static extern uint GetVolumeInformation(
            string lpRootPathName,
            StringBuilder lpVolumeNameBuffer, int nVolumeNameSize,
            out uint lpVolumeSerialNumber,
            out uint lpMaximumComponentLength,
            out uint lpFileSystemFlags,
            StringBuilder lpFileSystemNameBuffer, int nFileSystemNameSize);

        /// <summary>
        /// A drive letter such as "C" becomes the root path "C:\". The serial is formatted as 8
        /// uppercase hex digits, and if the call throws, "0" is used instead.
        /// </summary>
        private static string GetVolumeSerial(string drive)
        {
            try
            {
                GetVolumeInformation(drive + @":\",
                    null, 0,
                    out uint serial, out _, out _, null, 0);
                return serial.ToString("X8");
            }
            catch { return "0"; }
        }

        // ─── Активация / проверка ─────────────────────────────────
        public static async Task<ActivationResponse> ActivateAsync(string key)
        {
            // A null key throws here, before the try block, so that case escapes the error
            // handling below.
            var req = new ActivationRequest
            {
                Key     = key.Trim(),
                HwId    = GetHwId(),
                Version = AppVersion
            };

            var json = JsonSerializer.Serialize(req, _json);

            try
            {
                using (var content = new StringContent(json, Encoding.UTF8, "application/json"))
                using (var resp = await _http.PostAsync(ApiUrl, content).ConfigureAwait(false))
                {
                    var body = await resp.Content.ReadAsStringAsync().ConfigureAwait(false);
                    var result = JsonSerializer.Deserialize<ActivationResponse>(body, _json);
                    // A body of JSON null deserializes to null and gets this fallback. A body that
                    // is not valid JSON throws and lands in the general catch.
                    return result ?? new ActivationResponse { Valid = false, Error = "Пустой ответ сервера" };
                }
            }
            catch (TaskCanceledException)
            {
                // Raised when the 15-second HttpClient timeout elapses.
                return new ActivationResponse { Valid = false, Error = "Сервер не отвечает. Проверьте интернет." };
            }
            catch (HttpRequestException ex)
            {
                return new ActivationResponse { Valid = false, Error = "Ошибка сети: " + ex.Message };
            }
            catch (Exception ex)
            {
                return new ActivationResponse { Valid = false, Error = "Ошибка: " + ex.Message };
            }
        }

        // ─── Локальный кеш (для офлайн-запуска в течение периода) ─
        internal static string CachePath => Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "PelsaTor", "license.dat");

        /// <summary>
        /// The key is passed separately from resp. CheckedAt records the write time in UTC, and the
        /// dates are stored as the strings the server returned.
        /// </summary>
        public static void SaveCache(ActivationResponse resp, string key)
        {
            var dir = Path.GetDirectoryName(CachePath);
            if (!Directory.Exists(dir)) Directory.CreateDirectory(dir);

            var data = JsonSerializer.Serialize(new CachedLicense
            {
                Key       = key,
                StartsAt  = resp.StartsAt,
                ExpiresAt = resp.ExpiresAt,
                CheckedAt = DateTime.UtcNow
            }, _json);

            // Шифрование средствами DPAPI для текущего пользователя
            var bytes  = Encoding.UTF8.GetBytes(data);
            // CurrentUser scope means only the same Windows user can decrypt the file. For any
            // other account, Unprotect throws and LoadCache returns null.
            var scrambled = System.Security.Cryptography.ProtectedData.Protect(
                bytes, null, System.Security.Cryptography.DataProtectionScope.CurrentUser);

            File.WriteAllBytes(CachePath, scrambled);
        }

        public static CachedLicense LoadCache()
        {
            // Decryption or parse failures also return null, so a damaged cache looks the same as
            // no cache.
            if (!File.Exists(CachePath)) return null;
            try
            {
                var scrambled = File.ReadAllBytes(CachePath);
                var bytes = System.Security.Cryptography.ProtectedData.Unprotect(
                    scrambled, null, System.Security.Cryptography.DataProtectionScope.CurrentUser);
                var json = Encoding.UTF8.GetString(bytes);
                return JsonSerializer.Deserialize<CachedLicense>(json, _json);
            }
            catch { return null; }
        }

        public static void ClearCache()
        {
            // Deletion errors are swallowed, so callers cannot tell whether the file is gone.
            try { if (File.Exists(CachePath)) File.Delete(CachePath); }
            catch { }
        }

        public class CachedLicense
        {
            public string   Key       { get; set; }
            public string   StartsAt  { get; set; }
            public string   ExpiresAt { get; set; }
            public DateTime CheckedAt { get; set; }
        }
    }
}
