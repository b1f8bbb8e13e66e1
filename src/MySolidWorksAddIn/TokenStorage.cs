using Newtonsoft.Json;
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace MySolidWorksAddIn
{
    /// <summary>
    /// Handles storing and retrieving the OAuth credentials encrypted on the local machine.
    /// Uses Windows DPAPI (ProtectedData) tied to the current user account — the encrypted
    /// file cannot be decrypted by other users on the same machine.
    /// </summary>
    public static class TokenStorage
    {
        private static readonly string FilePath = AppPaths.Combine("AccessTokenEncrypted.json");
        /// <summary>
        /// This is a process-wide cache. Load returns it without reading the file again, so changes
        /// made to the file elsewhere are not seen until Save or Delete.
        /// </summary>
        private static CredentialsObject _cachedCredentials;

        public static void Save(CredentialsObject credentials)
        {
            var json = JsonConvert.SerializeObject(credentials, Formatting.Indented);
            var plainBytes = Encoding.UTF8.GetBytes(json);
            // No extra entropy is used, so decryption depends only on the current Windows user.
            var encryptedBytes = ProtectedData.Protect(plainBytes, null, DataProtectionScope.CurrentUser);

            var directory = Path.GetDirectoryName(FilePath);
            if (!Directory.Exists(directory))
            {
                Directory.CreateDirectory(directory);
            }

            File.WriteAllBytes(FilePath, encryptedBytes);
            // The cache is updated only after the write succeeds, so a failed write leaves the
            // previous cache in place.
            _cachedCredentials = credentials;
        }

        public static CredentialsObject Load()
        {
            // Every caller receives the same cached instance.
            if (_cachedCredentials != null)
            {
                return _cachedCredentials;
            }

            if (!File.Exists(FilePath))
            {
                // A missing file and an unreadable one both yield null.
                return null;
            }

            try
            {
                var encryptedBytes = File.ReadAllBytes(FilePath);
                var plainBytes = ProtectedData.Unprotect(encryptedBytes, null, DataProtectionScope.CurrentUser);
                var json = Encoding.UTF8.GetString(plainBytes);
                _cachedCredentials = JsonConvert.DeserializeObject<CredentialsObject>(json);
                return _cachedCredentials;
            }
            catch (Exception ex)
            {
                // File is corrupt or was encrypted under a different user — force re-login.
                Logger.Error("[TokenStorage.Load] Credential file is corrupt or unreadable, deleting it", ex);
                // Delete also clears the cache.
                Delete();
                return null;
            }
        }

        public static void Delete()
        {
            _cachedCredentials = null;
            if (File.Exists(FilePath))
            {
                File.Delete(FilePath);
            }
        }

        /// <summary>
        /// Returns the saved environment, or null if none saved.
        /// </summary>
        public static string GetSelectedEnvironment()
        {
            return Load()?.SelectedEnvironment;
        }
    }
}
