/*
 * Keeps one Steam login record on disk as JSON encrypted with Windows DPAPI for the current user.
 * The constructor fixes the file path, Save serializes and encrypts, TryLoad reverses both steps,
 * and Delete removes the file. Each operation swallows its own errors.
 */
using System.Diagnostics;
using System.IO;
using System.Security.Cryptography;
using System.Text.Json;

namespace QuataTo.Services.Steam
{
    /// <summary>
    /// Шифрованное хранение Steam refresh_token.
    /// Использует Windows DPAPI c scope=CurrentUser — данные становятся нечитаемыми
    /// на любой другой машине/учётке. Файл: %APPDATA%\MoonRiseLauncher\steam_auth.bin
    /// </summary>
    internal class SteamAuthStorage
    {
        /// <summary>
        /// Serialized whole as one JSON object; properties missing from the file keep their
        /// empty-string defaults.
        /// </summary>
        public class Data
        {
            public string AccountName { get; set; } = "";
            public string RefreshToken { get; set; } = "";
            public ulong SteamId64 { get; set; }
            public string PersonaName { get; set; } = "";
            public string AvatarUrl { get; set; } = "";
            public DateTime SavedAt { get; set; }
        }

        private readonly string _path;

        public SteamAuthStorage()
        {
            // Creates the folder under the roaming ApplicationData directory up front, so Save can
            // write without checking for it.
            var dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "QuataTo");
            Directory.CreateDirectory(dir);
            _path = Path.Combine(dir, "steam_auth.bin");
        }

        /// <summary>
        /// Returns null when the file is missing, when decryption fails (for example under another
        /// Windows user) or when the JSON can't be read, so callers only ever see a record or null.
        /// </summary>
        public Data? TryLoad()
        {
            try
            {
                if (!File.Exists(_path)) return null;
                var encrypted = File.ReadAllBytes(_path);
                var plain = ProtectedData.Unprotect(encrypted, null, DataProtectionScope.CurrentUser);
                return JsonSerializer.Deserialize<Data>(plain);
            }
            catch (Exception ex)
            {
                Debug.WriteLine($"[SteamAuthStorage] Load failed: {ex.Message}");
                return null;
            }
        }

        /// <summary>
        /// Overwrites the whole file; a failure is only logged, so the caller gets no signal that
        /// nothing was saved.
        /// </summary>
        public void Save(Data data)
        {
            try
            {
                var bytesPlain = JsonSerializer.SerializeToUtf8Bytes(data);
                var encrypted = ProtectedData.Protect(bytesPlain, null, DataProtectionScope.CurrentUser);
                File.WriteAllBytes(_path, encrypted);
            }
            catch (Exception ex)
            {
                Debug.WriteLine($"[SteamAuthStorage] Save failed: {ex.Message}");
            }
        }

        public void Delete()
        {
            try { if (File.Exists(_path)) File.Delete(_path); } catch { }
        }
    }
}
