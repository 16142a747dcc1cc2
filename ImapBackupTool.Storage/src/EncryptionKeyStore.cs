/*
 * Keeps one random 32-byte key per key folder, and writes it to disk only after DPAPI has
 * protected it for the current Windows user with fixed extra entropy. GetOrCreateKey builds the
 * full file path and takes a session-wide named mutex for that path. While holding the mutex it
 * either loads the existing key or generates, saves and reloads a new one. The plaintext key is
 * returned to the caller, who owns it from then on.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using ImapBackupTool.Common.Helpers;

namespace ImapBackupTool.Storage
{
    /// <summary>
    /// Protects the backup encryption key with the current Windows user account.
    /// The plaintext key exists only in memory while a backup run is active.
    /// </summary>
    public static class EncryptionKeyStore
    {
        private const string KeyFileName = "backup_encryption.key";
        /// <summary>
        /// Protect and Unprotect must be given the same entropy, so changing these bytes makes
        /// every existing key file unreadable.
        /// </summary>
        private static readonly byte[] _entropy = Encoding.UTF8.GetBytes("ImapBackupTool_EncryptionKey_DPAPI_2026");

        public static string GetKeyFilePath(string folder)
        {
            if (string.IsNullOrWhiteSpace(folder))
                throw new ArgumentException("Encryption key folder is required.", nameof(folder));
            return Path.Combine(folder.Trim(), KeyFileName);
        }

        public static byte[] GetOrCreateKey(string folder)
        {
            // The full path is used so different spellings of the same folder share one mutex
            // name, which is also upper-cased below.
            var path = Path.GetFullPath(GetKeyFilePath(folder));
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);

            // Serialise first-run creation across app and worker processes.
            var mutexName = "Local\\ImapBackupKey-" + ContentHash.Compute(Encoding.UTF8.GetBytes(path.ToUpperInvariant()));
            // The Local\ prefix scopes the mutex to the current logon session; it is created
            // unowned and acquired by WaitOne.
            using (var mutex = new Mutex(false, mutexName))
            {
                var ownsMutex = false;
                try
                {
                    try
                    {
                        // Waits at most ten seconds; on timeout ownsMutex stays false and an
                        // IOException is thrown.
                        ownsMutex = mutex.WaitOne(TimeSpan.FromSeconds(10));
                    }
                    catch (AbandonedMutexException)
                    {
                        // A holder that exited without releasing still hands ownership to this
                        // thread, and the key file is checked again below.
                        ownsMutex = true;
                    }

                    if (!ownsMutex)
                        throw new IOException("Another process is preparing this encryption key. Try again shortly.");

                    // Checked only while holding the mutex, so a process that lost the race loads
                    // the key the winner wrote instead of overwriting it.
                    if (File.Exists(path))
                        return LoadKey(path);

                    var key = new byte[32];
                    try
                    {
                        using (var rng = RandomNumberGenerator.Create())
                            rng.GetBytes(key);
                        SaveKey(path, key);
                        // Reloading returns the key as DPAPI recovers it from disk, so a save that
                        // cannot be read back fails here rather than during a later backup.
                        return LoadKey(path);
                    }
                    finally
                    {
                        // Clears only the generated buffer; the array returned by LoadKey is a
                        // separate array left to the caller.
                        Array.Clear(key, 0, key.Length);
                    }
                }
                finally
                {
                    if (ownsMutex)
                        mutex.ReleaseMutex();
                }
            }
        }

        private static void SaveKey(string path, byte[] key)
        {
            // CurrentUser scope means only the same Windows user can unprotect the file; the write
            // goes through the temp-file-and-rename writer, so no partial key file is left at
            // path.
            var protectedData = ProtectedData.Protect(key, _entropy, DataProtectionScope.CurrentUser);
            FileExtensions.WriteAllBytesAsync(path, protectedData, CancellationToken.None).GetAwaiter().GetResult();
        }

        private static byte[] LoadKey(string path)
        {
            return ProtectedData.Unprotect(File.ReadAllBytes(path), _entropy, DataProtectionScope.CurrentUser);
        }
    }
}
