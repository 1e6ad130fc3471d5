// Stand-in for Windows DPAPI (System.Security.Cryptography.ProtectedData), which works only on Windows.
// Data is sealed with AES-GCM under a random key kept in a file only its owner may read:
// for CurrentUser in the user's application-data folder, for LocalMachine in the machine's common one.
// Unprotect fails for data sealed under another key or changed since.
using System.IO;

namespace System.Security.Cryptography
{
    internal enum DataProtectionScope
    {
        CurrentUser,
        LocalMachine
    }

    internal static class ProtectedData
    {
        const string KEY_FILE_NAME = "dpapi.key";
        const int KEY_SIZE = 32;
        const int NONCE_SIZE = 12;
        const int TAG_SIZE = 16;

        public static byte[] Protect(byte[] userData, byte[] optionalEntropy, DataProtectionScope scope)
        {
            if (userData == null)
                throw new ArgumentNullException("userData");

            byte[] result = new byte[NONCE_SIZE + TAG_SIZE + userData.Length];
            Span<byte> nonce = result.AsSpan(0, NONCE_SIZE);
            RandomNumberGenerator.Fill(nonce);
            using (AesGcm aes = new AesGcm(GetKey(scope), TAG_SIZE))
                aes.Encrypt(nonce, userData, result.AsSpan(NONCE_SIZE + TAG_SIZE), result.AsSpan(NONCE_SIZE, TAG_SIZE), optionalEntropy);
            return result;
        }

        public static byte[] Unprotect(byte[] encryptedData, byte[] optionalEntropy, DataProtectionScope scope)
        {
            if (encryptedData == null)
                throw new ArgumentNullException("encryptedData");
            if (encryptedData.Length < NONCE_SIZE + TAG_SIZE)
                throw new CryptographicException("The data is not protected data");

            byte[] result = new byte[encryptedData.Length - NONCE_SIZE - TAG_SIZE];
            using (AesGcm aes = new AesGcm(GetKey(scope), TAG_SIZE))
                aes.Decrypt(encryptedData.AsSpan(0, NONCE_SIZE), encryptedData.AsSpan(NONCE_SIZE + TAG_SIZE), encryptedData.AsSpan(NONCE_SIZE, TAG_SIZE), result, optionalEntropy);
            return result;
        }

        static byte[] GetKey(DataProtectionScope scope)
        {
            string folder = Environment.GetFolderPath(scope == DataProtectionScope.CurrentUser
                ? Environment.SpecialFolder.ApplicationData : Environment.SpecialFolder.CommonApplicationData,
                Environment.SpecialFolderOption.Create);
            string path = Path.Combine(folder, KEY_FILE_NAME);

            if (!File.Exists(path))
            {
                byte[] key = RandomNumberGenerator.GetBytes(KEY_SIZE);
                try
                {
                    using (FileStream fs = new FileStream(path, new FileStreamOptions { Mode = FileMode.CreateNew, Access = FileAccess.Write,
                        UnixCreateMode = OperatingSystem.IsWindows() ? null : UnixFileMode.UserRead | UnixFileMode.UserWrite }))
                        fs.Write(key, 0, key.Length);
                }
                catch (IOException)
                {
                    // Another process created it first: use that key.
                }
            }
            return File.ReadAllBytes(path);
        }
    }
}
