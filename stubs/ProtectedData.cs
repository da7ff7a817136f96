// Stand-in for Windows DPAPI (System.Security.Cryptography.ProtectedData from the
// System.Security.Cryptography.ProtectedData package), which throws PlatformNotSupportedException
// off Windows. The migration tool compiles this file in place of the package when it is not built
// on Windows (see FiscalMigrationTool.csproj). It keeps the calls the tool makes — Protect and
// Unprotect with DataProtectionScope.CurrentUser — and does real encryption: AES-GCM with a random
// 256-bit key kept per user in a key file under the user's home (mode 600). The entropy is bound
// in as associated data, so a blob only opens for the same user, key file and entropy; anything
// else throws CryptographicException, as DPAPI does.
using System.IO;

#pragma warning disable CA1416 // compiled off Windows only

namespace System.Security.Cryptography
{
    public enum DataProtectionScope
    {
        CurrentUser = 0
    }

    public static class ProtectedData
    {
        private const int NonceSize = 12;
        private const int TagSize = 16;

        public static byte[] Protect(byte[] userData, byte[]? optionalEntropy, DataProtectionScope scope)
        {
            var nonce = RandomNumberGenerator.GetBytes(NonceSize);
            var tag = new byte[TagSize];
            var cipher = new byte[userData.Length];
            using (var aes = new AesGcm(UserKey(), TagSize))
                aes.Encrypt(nonce, userData, cipher, tag, optionalEntropy);

            var blob = new byte[NonceSize + TagSize + cipher.Length];
            nonce.CopyTo(blob, 0);
            tag.CopyTo(blob, NonceSize);
            cipher.CopyTo(blob, NonceSize + TagSize);
            return blob;
        }

        public static byte[] Unprotect(byte[] encryptedData, byte[]? optionalEntropy, DataProtectionScope scope)
        {
            if (encryptedData.Length < NonceSize + TagSize)
                throw new CryptographicException("The data is not a protected blob.");

            var plain = new byte[encryptedData.Length - NonceSize - TagSize];
            using (var aes = new AesGcm(UserKey(), TagSize))
                aes.Decrypt(encryptedData.AsSpan(0, NonceSize), encryptedData.AsSpan(NonceSize + TagSize),
                    encryptedData.AsSpan(NonceSize, TagSize), plain, optionalEntropy);
            return plain;
        }

        /// <summary>The current user's key: read from the key file, made on first use.</summary>
        private static byte[] UserKey()
        {
            var folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".fiscalmigrationtool");
            var file = Path.Combine(folder, "protected-data.key");
            if (File.Exists(file)) return File.ReadAllBytes(file);

            Directory.CreateDirectory(folder, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
            var key = RandomNumberGenerator.GetBytes(32);
            try
            {
                using var stream = new FileStream(file, new FileStreamOptions
                {
                    Mode = FileMode.CreateNew,
                    Access = FileAccess.Write,
                    UnixCreateMode = UnixFileMode.UserRead | UnixFileMode.UserWrite
                });
                stream.Write(key);
                return key;
            }
            catch (IOException) when (File.Exists(file))
            {
                // Another run made the key at the same moment: use that one.
                return File.ReadAllBytes(file);
            }
        }
    }
}
