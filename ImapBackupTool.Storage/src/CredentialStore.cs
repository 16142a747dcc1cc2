using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using ImapBackupTool.Common.Helpers;
using ImapBackupTool.Common.Models;

namespace ImapBackupTool.Storage
{
    /// <summary>
    /// Stores and retrieves email account app passwords in encrypted form.
    ///
    /// WHY DPAPI:
    /// DPAPI (Data Protection API) is a built-in Windows encryption service.
    /// It ties encryption to the current Windows user account — only the same
    /// Windows user who encrypted the data can decrypt it.
    /// This is significantly better than storing plaintext in a file or database.
    ///
    /// REQUIREMENTS:
    /// System.Security.dll must be referenced in the Storage project.
    /// This assembly is part of .NET Framework and available on all Windows installations.
    ///
    /// STORAGE FORMAT:
    /// Credentials are stored as a raw DPAPI-encrypted binary blob in a .cred file
    /// inside the application's tokens folder.
    ///
    /// WHY ENTROPY:
    /// We combine a fixed entropy value with the Windows user key when encrypting.
    /// Without entropy, any process running as the user could decrypt the value.
    /// With entropy, a process must also supply the same entropy value to decrypt it.
    /// </summary>
    public static class CredentialStore
    {
        // A fixed entropy value that our app uses as an additional encryption key.
        // Decryption requires the same entropy value in addition to the
        // Windows user's DPAPI CurrentUser key.
        private static readonly byte[] _entropy =
            Encoding.UTF8.GetBytes("REPLACE_WITH_APP_ENTROPY");

        /// <summary>
        /// Encrypts and saves a password for a given account ID.
        /// Overwrites any previously saved password for this account.
        /// </summary>
        public static Result SavePassword(string accountId, string password)
        {
            if (string.IsNullOrWhiteSpace(accountId))
                return Result.Fail("Account ID is required.");
            if (string.IsNullOrEmpty(password))
                return Result.Fail("Password cannot be empty.");

            try
            {
                EnsureTokensFolder();
                string path = GetCredPath(accountId);

                byte[] plainBytes = Encoding.UTF8.GetBytes(password);
                byte[] encryptedBytes = ProtectedData.Protect(
                    plainBytes,
                    _entropy,
                    DataProtectionScope.CurrentUser
                );

                File.WriteAllBytes(path, encryptedBytes);
                return Result.Ok();
            }
            catch (Exception ex)
            {
                return Result.Fail($"Failed to save credential: {ex.Message}");
            }
        }

        /// <summary>
        /// Decrypts and returns the stored password for a given account ID.
        /// Returns failure if no credential is stored or decryption fails.
        /// </summary>
        public static Result<string> LoadPassword(string accountId)
        {
            if (string.IsNullOrWhiteSpace(accountId))
                return Result<string>.Fail("Account ID is required.");

            string path = GetCredPath(accountId);
            if (!File.Exists(path))
                return Result<string>.Fail($"No saved credential found for account: {accountId}");

            try
            {
                byte[] encryptedBytes = File.ReadAllBytes(path);
                byte[] plainBytes = ProtectedData.Unprotect(
                    encryptedBytes,
                    _entropy,
                    DataProtectionScope.CurrentUser
                );

                string password = Encoding.UTF8.GetString(plainBytes);

                // Clear the plain bytes from memory immediately.
                Array.Clear(plainBytes, 0, plainBytes.Length);

                return Result<string>.Ok(password);
            }
            catch (CryptographicException ex)
            {
                // This can happen if the file was encrypted by a different Windows user.
                return Result<string>.Fail(
                    $"Could not decrypt credential. " +
                    $"This may happen if the credential was saved under a different Windows user. " +
                    $"Details: {ex.Message}");
            }
            catch (Exception ex)
            {
                return Result<string>.Fail($"Failed to load credential: {ex.Message}");
            }
        }

        /// <summary>
        /// Deletes the stored credential for a given account ID.
        /// Called when the user removes an account from the app.
        /// </summary>
        public static Result DeletePassword(string accountId)
        {
            if (string.IsNullOrWhiteSpace(accountId))
                return Result.Fail("Account ID is required.");

            string path = GetCredPath(accountId);
            if (!File.Exists(path))
                return Result.Ok();

            try
            {
                long fileLength = new FileInfo(path).Length;
                if (fileLength > 0)
                {
                    byte[] zeros = new byte[fileLength];
                    File.WriteAllBytes(path, zeros);
                }
                File.Delete(path);
                return Result.Ok();
            }
            catch (Exception ex)
            {
                return Result.Fail($"Failed to delete credential: {ex.Message}");
            }
        }

        /// <summary>
        /// Checks if a saved credential exists for a given account ID.
        /// </summary>
        public static bool HasPassword(string accountId)
        {
            if (string.IsNullOrWhiteSpace(accountId))
                return false;

            return File.Exists(GetCredPath(accountId));
        }

        private static string GetCredPath(string accountId)
        {
            return Path.Combine(AppSettings.TokensFolder, SanitiseId(accountId) + ".cred");
        }

        private static void EnsureTokensFolder()
        {
            string folder = AppSettings.TokensFolder;
            if (!Directory.Exists(folder))
                Directory.CreateDirectory(folder);
        }

        private static string SanitiseId(string id)
        {
            foreach (char c in Path.GetInvalidFileNameChars())
                id = id.Replace(c, '_');
            return id;
        }
    }
}
