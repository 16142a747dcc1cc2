/*
 * Saves each message as one file per UID under an account, folder and year-month directory. When
 * those options are on, the bytes are gzipped and then encrypted, and the file extension records
 * each step so ReadEmlAsync can undo them in reverse order. Encryption uses subkeys derived from
 * the root key returned by EncryptionKeyStore and writes an authenticated header format, while
 * older IV-plus-ciphertext files can still be read. Every file write goes through FileExtensions,
 * which writes a temporary file and swaps it into place. Public operations report failure as a
 * Result, false or zero, while the async ones rethrow cancellation.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using ImapBackupTool.Common.Contracts;
using ImapBackupTool.Common.Helpers;
using ImapBackupTool.Common.Models;

namespace ImapBackupTool.Storage
{
    /// <summary>
    /// Implements IBackupStorage and IEmailContentReader.
    ///
    /// Folder layout:
    ///   BackupRoot\
    ///     Accounts\{accountId}\
    ///       Emails\{FolderPath_sanitised}-{hash}\{yyyy-MM}\{uid}.eml
    ///       Attachments\{messageId}\{fileName}
    ///
    /// FolderPath is sanitised by replacing '/' with '_' so it is a safe directory name,
    /// and suffixed with a hash of the original folder path.
    /// </summary>
    public class StorageService : IBackupStorage, IEmailContentReader
    {
        /// <summary>
        /// Length of an HMAC-SHA256 tag, which is appended at the end of every authenticated file.
        /// </summary>
        private const int AuthenticationTagSize = 32;
        /// <summary>
        /// These eight ASCII bytes at the start of a file mark the authenticated format; files
        /// without them are read as the legacy layout.
        /// </summary>
        private static readonly byte[] AuthenticatedEncryptionMagic = Encoding.ASCII.GetBytes("IMAPENC2");
        /// <summary>
        /// A single static instance, so every StorageService in the process shares the same append
        /// lock.
        /// </summary>
        private static readonly FailedUidLog FailedUidWriter = new FailedUidLog();
        private readonly string    _backupRoot;
        private readonly bool      _useCompression;
        private readonly bool      _useEncryption;
        private readonly byte[]    _encryptionKey; // AES-256 key, 32 bytes, loaded from DPAPI if encryption on or a key exists

        public StorageService(
            string? backupRoot = null,
            bool    useCompression = false,
            bool    useEncryption = false,
            string? encryptionKeyFolder = null)
        {
            _backupRoot     = backupRoot ?? AppSettings.DefaultBackupFolder;
            _useCompression = useCompression;
            _useEncryption  = useEncryption;

            // The key is created on first use only when encryption is enabled; an existing key is
            // loaded either way, so files saved earlier with encryption on can still be read. A blank
            // key folder falls back to the default path.
            var keyFolder = string.IsNullOrWhiteSpace(encryptionKeyFolder)
                ? AppSettings.DefaultEncryptionKeyStoragePath
                : encryptionKeyFolder.Trim();
            if (_useEncryption || File.Exists(EncryptionKeyStore.GetKeyFilePath(keyFolder)))
                _encryptionKey = EncryptionKeyStore.GetOrCreateKey(keyFolder);
        }

        /// <summary>
        /// Two services report the same identity only when they point at the same root
        /// (upper-cased, trailing separator removed) with the same options, e.g.
        /// C:\BACKUP|compression=True|encryption=False.
        /// </summary>
        public string BackupIdentity => Path.GetFullPath(_backupRoot).TrimEnd(Path.DirectorySeparatorChar).ToUpperInvariant()
            + "|compression=" + _useCompression
            + "|encryption=" + _useEncryption;

        public bool ContainsBackupFile(string? path)
        {
            if (string.IsNullOrWhiteSpace(path)) return false;
            // The separator appended to the root stops a sibling such as Backup2 from matching
            // Backup and also excludes the root itself; case is ignored.
            var root = Path.GetFullPath(_backupRoot).TrimEnd(Path.DirectorySeparatorChar);
            return Path.GetFullPath(path).StartsWith(root + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase);
        }

        // -----------------------------------------------------------------------
        // Path helpers
        // -----------------------------------------------------------------------

        public string GetAccountRoot(string accountId)
            => Path.Combine(_backupRoot, "Accounts", SanitiseName(accountId));

        /// <summary>
        /// Prevents two job workers from pruning/updating the same account at the
        /// same time. Different accounts keep separate locks and may still run together.
        /// </summary>
        public IDisposable AcquireAccountBackupLock(string accountId)
        {
            var root = GetAccountRoot(accountId);
            Directory.CreateDirectory(root);
            try
            {
                // The lock is the open stream itself: FileShare.None makes any other open of
                // .backup.lock fail until the caller disposes it, across processes too. The file
                // stays on disk.
                return new FileStream(
                    Path.Combine(root, ".backup.lock"),
                    FileMode.OpenOrCreate,
                    FileAccess.ReadWrite,
                    FileShare.None);
            }
            catch (IOException ex)
            {
                // A sharing violation from a concurrent holder arrives as an IOException and is
                // rethrown with a user-facing message, with the original kept as the inner
                // exception.
                throw new IOException("Cannot lock this account's backup folder. Another backup may be running, or the folder is unavailable.", ex);
            }
        }

        public string GetEmailsRoot(string accountId)
            => Path.Combine(GetAccountRoot(accountId), "Emails");

        public string GetFolderRoot(string accountId, string folderPath)
            => Path.Combine(GetEmailsRoot(accountId), StorageFolderName(folderPath));

        public string GetMonthFolder(string accountId, string folderPath, DateTime date)
            => Path.Combine(GetFolderRoot(accountId, folderPath), date.ToString("yyyy-MM"));

        /// <summary>
        /// Resolved path for an EML file, adjusting extension for compressed/encrypted variants.
        /// </summary>
        public string GetEmlPath(string accountId, string folderPath, DateTime date, uint uid)
        {
            // Suffixes follow processing order, so the variants are .eml, .eml.gz, .eml.enc and
            // .eml.gz.enc; changing the options later gives a different path for the same UID.
            var ext = ".eml";
            if (_useCompression) ext += ".gz";
            if (_useEncryption)  ext += ".enc";

            return Path.Combine(GetMonthFolder(accountId, folderPath, date), $"{uid}{ext}");
        }

        public string GetAttachmentsRoot(string accountId, string messageId)
            => Path.Combine(GetAccountRoot(accountId), "Attachments", SanitiseName(messageId));

        // -----------------------------------------------------------------------
        // IBackupStorage
        // -----------------------------------------------------------------------

        public async Task<Result<(string FilePath, string Sha256Hash)>> SaveEmlAsync(
            string accountId, string folderPath, uint uid, DateTime dateSent,
            byte[] emlBytes, CancellationToken token = default)
        {
            // Null or empty content is rejected before any directory is created.
            if (emlBytes == null || emlBytes.Length == 0)
                return Result<(string, string)>.Fail("EML content is empty.");

            var outputPath = GetEmlPath(accountId, folderPath, dateSent, uid);
            try
            {
                EnsureDirectory(outputPath);

                byte[] content = emlBytes;

                // Compression comes before encryption because ReadEmlAsync removes .enc first and
                // then ungzips, so this order must mirror it.
                if (_useCompression)
                    content = GZipBytes(content);

                if (_useEncryption)
                    content = EncryptBytes(content);

                // An existing file for the same UID is replaced atomically by the temp-file
                // writer.
                await FileExtensions.WriteAllBytesAsync(outputPath, content, token).ConfigureAwait(false);

                // Hash is always of the original, uncompressed, unencrypted EML bytes
                // so hashes are stable across compression/encryption changes.
                var hash = ComputeSha256(emlBytes);

                return Result<(string, string)>.Ok((outputPath, hash));
            }
            catch (OperationCanceledException) { throw; }
            catch (Exception ex)
            {
                return Result<(string, string)>.Fail("Failed to save EML: " + ex.Message);
            }
        }

        public static string ComputeSha256(byte[] data) => ContentHash.Compute(data);

        public async Task<Result<byte[]>> ReadEmlAsync(string filePath, CancellationToken token = default)
        {
            // A missing file is reported as a failed Result rather than an exception.
            if (!File.Exists(filePath))
                return Result<byte[]>.Fail("File not found: " + filePath);

            try
            {
                var content = await FileExtensions.ReadAllBytesAsync(filePath, token).ConfigureAwait(false);

                // Transforms are chosen from the file name, not from this instance's options, so
                // files written under other settings are read the way they were saved.
                if (filePath.EndsWith(".enc", StringComparison.OrdinalIgnoreCase))
                    content = DecryptBytes(content);

                // For .eml.gz.enc the first test fails and the second catches the combined suffix;
                // .eml.gz matches the first test.
                if (filePath.EndsWith(".gz", StringComparison.OrdinalIgnoreCase)
                    || filePath.EndsWith(".gz.enc", StringComparison.OrdinalIgnoreCase))
                    content = GUnzipBytes(content);

                return Result<byte[]>.Ok(content);
            }
            catch (OperationCanceledException) { throw; }
            catch (Exception ex)
            {
                return Result<byte[]>.Fail("Failed to read EML: " + ex.Message);
            }
        }

        public async Task<bool> VerifyIntegrityAsync(
            string filePath, string expectedHash, CancellationToken token = default)
        {
            try
            {
                // Any read, decryption or authentication failure gives false rather than an
                // exception.
                var readResult = await ReadEmlAsync(filePath, token).ConfigureAwait(false);
                if (!readResult.IsSuccess) return false;

                var actual = ComputeSha256(readResult.Value!);
                // The stored hash is of the original EML bytes, so it matches whatever compression
                // or encryption was used; case is ignored.
                return string.Equals(actual, expectedHash, StringComparison.OrdinalIgnoreCase);
            }
            catch (OperationCanceledException) { throw; }
            catch { return false; }
        }

        public long GetAccountStorageBytes(string accountId)
        {
            try
            {
                var root = GetAccountRoot(accountId);
                if (!Directory.Exists(root)) return 0L;
                // Counts every file under the account, including the lock file and any leftover
                // temporary files; any error reports zero.
                return GetDirectorySize(new DirectoryInfo(root));
            }
            catch { return 0L; }
        }

        public long GetTotalStorageBytes()
        {
            try
            {
                var accountsRoot = Path.Combine(_backupRoot, "Accounts");
                if (!Directory.Exists(accountsRoot)) return 0L;
                // Only the Accounts tree is summed, so the FailedItems logs are not counted.
                return GetDirectorySize(new DirectoryInfo(accountsRoot));
            }
            catch { return 0L; }
        }

        public static string FormatBytes(long bytes)
        {
            // Units are powers of 1024, e.g. 1536 gives 1.5 KB and 1048576 gives 1 MB.
            if (bytes < 1024L) return $"{bytes} B";
            if (bytes < 1024L * 1024) return $"{bytes / 1024.0:0.#} KB";
            if (bytes < 1024L * 1024 * 1024) return $"{bytes / (1024.0 * 1024):0.##} MB";
            return $"{bytes / (1024.0 * 1024 * 1024):0.##} GB";
        }

        public void RecordFailedUid(string jobId, uint uid, string reason)
            => FailedUidWriter.Write(_backupRoot, jobId, uid, reason);

        public async Task<Result<string>> SaveAttachmentAsync(
            string accountId, string messageId, string fileName,
            byte[] data, CancellationToken token = default)
        {
            try
            {
                var dir = GetAttachmentsRoot(accountId, messageId);
                Directory.CreateDirectory(dir);

                // Attachments are written as given, without the compression or encryption used for
                // EML files; a second attachment with the same sanitised name replaces the first.
                var filePath = Path.Combine(dir, SanitiseName(fileName));
                await FileExtensions.WriteAllBytesAsync(filePath, data, token).ConfigureAwait(false);

                return Result<string>.Ok(filePath);
            }
            catch (OperationCanceledException) { throw; }
            catch (Exception ex)
            {
                return Result<string>.Fail("Failed to save attachment: " + ex.Message);
            }
        }

        // -----------------------------------------------------------------------
        // Private helpers
        // -----------------------------------------------------------------------

        private static void EnsureDirectory(string filePath)
        {
            var dir = Path.GetDirectoryName(filePath);
            if (!string.IsNullOrEmpty(dir) && !Directory.Exists(dir))
                Directory.CreateDirectory(dir);
        }

        private static byte[] GZipBytes(byte[] data)
        {
            using var output = new MemoryStream();
            // leaveOpen keeps output usable after the GZip stream is disposed, and that disposal
            // writes the final compressed block, so ToArray must come after the using block.
            using (var gz = new GZipStream(output, CompressionMode.Compress, leaveOpen: true))
                gz.Write(data, 0, data.Length);
            return output.ToArray();
        }

        private static byte[] GUnzipBytes(byte[] data)
        {
            using var ms = new MemoryStream(data);
            using var gz = new GZipStream(ms, CompressionMode.Decompress);
            using var output = new MemoryStream();
            gz.CopyTo(output);
            return output.ToArray();
        }

        /// <summary>
        /// Authenticated format: 8-byte magic + 16-byte IV + AES-256-CBC ciphertext +
        /// 32-byte HMAC-SHA256 tag. Key material is derived from the DPAPI-protected
        /// root key, so file corruption or tampering fails decryption.
        /// </summary>
        private byte[] EncryptBytes(byte[] plain)
        {
            // Fresh subkeys are derived on each call and cleared in the finally block.
            var encryptionKey = DeriveSubKey("encryption");
            var authenticationKey = DeriveSubKey("authentication");
            try
            {
                using var aes = Aes.Create();
                aes.Key = encryptionKey;
                // A new random IV per file means identical messages encrypt to different bytes.
                aes.GenerateIV();

                using var encryptor = aes.CreateEncryptor();
                byte[] cipher;
                using (var ciphertextStream = new MemoryStream())
                {
                    using (var cs = new CryptoStream(ciphertextStream, encryptor, CryptoStreamMode.Write))
                    {
                        cs.Write(plain, 0, plain.Length);
                        // With the default CBC mode and PKCS7 padding, ciphertext is rounded up to
                        // whole 16-byte blocks, e.g. 100 bytes of input become 112.
                        cs.FlushFinalBlock();
                    }

                    cipher = ciphertextStream.ToArray();
                }

                using var output = new MemoryStream();
                output.Write(AuthenticatedEncryptionMagic, 0, AuthenticatedEncryptionMagic.Length);
                output.Write(aes.IV, 0, aes.IV.Length);
                output.Write(cipher, 0, cipher.Length);
                // The tag covers magic, IV and ciphertext, copied before the tag is appended; for
                // a 100-byte input the file is 8 + 16 + 112 + 32 = 168 bytes.
                var authenticatedBytes = output.ToArray();
                using (var hmac = new HMACSHA256(authenticationKey))
                {
                    var tag = hmac.ComputeHash(authenticatedBytes);
                    output.Write(tag, 0, tag.Length);
                }
                return output.ToArray();
            }
            finally
            {
                Array.Clear(encryptionKey, 0, encryptionKey.Length);
                Array.Clear(authenticationKey, 0, authenticationKey.Length);
            }
        }

        /// <summary>
        /// Reads legacy unauthenticated AES-CBC backups as well as the current
        /// authenticated format. New backups use EncryptBytes above.
        /// </summary>
        private byte[] DecryptBytes(byte[] cipherWithIv)
        {
            // Files without the magic header go to the legacy reader unchanged.
            if (!HasAuthenticatedEncryptionHeader(cipherWithIv))
                return DecryptLegacyBytes(cipherWithIv);

            var encryptionKey = DeriveSubKey("encryption");
            var authenticationKey = DeriveSubKey("authentication");
            try
            {
                int blockSize;
                using (var measure = Aes.Create())
                    blockSize = measure.BlockSize / 8;

                // The smallest valid file is magic, IV, one padded block and tag: 8 + 16 + 16 + 32
                // = 72 bytes.
                var minimumLength = AuthenticatedEncryptionMagic.Length + blockSize + blockSize + AuthenticationTagSize;
                if (cipherWithIv.Length < minimumLength)
                    throw new CryptographicException("Encrypted backup is truncated.");

                var authenticatedLength = cipherWithIv.Length - AuthenticationTagSize;
                byte[] expectedTag;
                using (var hmac = new HMACSHA256(authenticationKey))
                    expectedTag = hmac.ComputeHash(cipherWithIv, 0, authenticatedLength);

                // The tag is checked before any decryption, so an altered or cut-short file is
                // rejected without reaching the AES decryptor.
                if (!FixedTimeEquals(expectedTag, 0, cipherWithIv, authenticatedLength, AuthenticationTagSize))
                    throw new CryptographicException("Encrypted backup authentication failed.");

                var iv = new byte[blockSize];
                Buffer.BlockCopy(cipherWithIv, AuthenticatedEncryptionMagic.Length, iv, 0, iv.Length);
                // Ciphertext lies between the IV and the tag, e.g. bytes 24 to 135 of a 168-byte
                // file.
                var cipherStart = AuthenticatedEncryptionMagic.Length + iv.Length;
                var cipherLength = authenticatedLength - cipherStart;

                using var aes = Aes.Create();
                aes.Key = encryptionKey;
                aes.IV = iv;
                using var decryptor = aes.CreateDecryptor();
                using var input = new MemoryStream(cipherWithIv, cipherStart, cipherLength);
                using var cs = new CryptoStream(input, decryptor, CryptoStreamMode.Read);
                using var output = new MemoryStream();
                cs.CopyTo(output);

                return output.ToArray();
            }
            finally
            {
                Array.Clear(encryptionKey, 0, encryptionKey.Length);
                Array.Clear(authenticationKey, 0, authenticationKey.Length);
            }
        }

        private byte[] DecryptLegacyBytes(byte[] cipherWithIv)
        {
            using var aes = Aes.Create();
            // The legacy layout is a 16-byte IV followed by ciphertext, decrypted with the root
            // key directly and carrying no tag, so it needs more than one block's worth of bytes.
            if (cipherWithIv == null || cipherWithIv.Length <= aes.BlockSize / 8)
                throw new CryptographicException("Encrypted backup is truncated.");

            aes.Key = _encryptionKey;
            byte[] iv = new byte[aes.BlockSize / 8];
            Array.Copy(cipherWithIv, 0, iv, 0, iv.Length);
            aes.IV = iv;

            using var decryptor = aes.CreateDecryptor();
            using var input = new MemoryStream(cipherWithIv, iv.Length, cipherWithIv.Length - iv.Length);
            using var cs = new CryptoStream(input, decryptor, CryptoStreamMode.Read);
            using var output = new MemoryStream();
            cs.CopyTo(output);

            return output.ToArray();
        }

        private byte[] DeriveSubKey(string purpose)
        {
            // HMAC-SHA256 of a purpose label under the root key yields a 32-byte subkey; different
            // labels give unrelated keys for AES and for the tag, and changing a label makes
            // existing authenticated files unreadable.
            using var hmac = new HMACSHA256(_encryptionKey);
            return hmac.ComputeHash(Encoding.UTF8.GetBytes(
                "ImapBackupTool/3.0.0/" + purpose));
        }

        private static bool HasAuthenticatedEncryptionHeader(byte[] bytes)
        {
            if (bytes == null || bytes.Length < AuthenticatedEncryptionMagic.Length)
                return false;
            // Only the first eight bytes are compared; shorter or null input counts as having no
            // header.
            for (int i = 0; i < AuthenticatedEncryptionMagic.Length; i++)
                if (bytes[i] != AuthenticatedEncryptionMagic[i]) return false;
            return true;
        }

        private static bool FixedTimeEquals(byte[] left, int leftOffset, byte[] right, int rightOffset, int count)
        {
            if (left == null || right == null
                || left.Length - leftOffset < count
                || right.Length - rightOffset < count)
                return false;

            int difference = 0;
            // Every byte is compared without an early exit, so the time taken does not depend on
            // where the tags first differ; ranges that are too short return false up front.
            for (int i = 0; i < count; i++)
                difference |= left[leftOffset + i] ^ right[rightOffset + i];
            return difference == 0;
        }

        private static long GetDirectorySize(DirectoryInfo dir)
        {
            long size = 0;
            // Recurses through all subdirectories; an unreadable directory throws, and the callers
            // turn that into zero.
            foreach (var file in dir.GetFiles("*", SearchOption.AllDirectories))
                size += file.Length;
            return size;
        }

        private static void TryDelete(string path)
        {
            try { if (File.Exists(path)) File.Delete(path); }
            catch { /* best effort */ }
        }

        private static string StorageFolderName(string folderPath)
        {
            var readable = SanitiseName(folderPath);
            // The readable part is capped at 40 characters.
            if (readable.Length > 40) readable = readable.Substring(0, 40);

            // IMAP folders are case-sensitive remote names, so the hash keeps
            // folders that differ only in case apart on Windows.
            var hash = ComputeSha256(Encoding.UTF8.GetBytes(folderPath ?? string.Empty));
            const int collisionHashLength = 32;
            // The hash is of the unsanitised path, so A/B and A_B, which sanitise alike, still get
            // different folders; only the first 32 characters of the hash are kept.
            return readable + "-" + hash.Substring(0, collisionHashLength);
        }

        private static string SanitiseName(string name)
        {
            // Blank names map to a single underscore, as do . and .. below, so no name can refer
            // to the current or parent directory.
            if (string.IsNullOrWhiteSpace(name)) return "_";
            foreach (var c in Path.GetInvalidFileNameChars())
                name = name.Replace(c, '_');
            if (name == "." || name == "..") return "_";
            // Separators are replaced explicitly here as well, so a name never adds a directory
            // level.
            return name.Replace('/', '_').Replace('\\', '_');
        }
    }

    internal static class FileExtensions
    {
        internal static async Task WriteAllBytesAsync(string path, byte[] bytes, CancellationToken token)
        {
            token.ThrowIfCancellationRequested();
            // A unique temporary name beside the target keeps the final rename on the same volume,
            // and CreateNew refuses to reuse an existing file.
            var temporaryPath = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
            try
            {
                using (var fs = new FileStream(
                    temporaryPath, FileMode.CreateNew, FileAccess.Write, FileShare.None,
                    bufferSize: 81920, useAsync: true))
                {
                    await fs.WriteAsync(bytes, 0, bytes.Length, token)
                        .ConfigureAwait(false);
                    await fs.FlushAsync(token).ConfigureAwait(false);
                    // Flushes OS buffers to disk before the swap, so a crash leaves either the old
                    // file or the complete new one.
                    fs.Flush(flushToDisk: true);
                }

                // Cancellation is honoured only up to this point; once the rename starts, the new
                // content is kept.
                token.ThrowIfCancellationRequested();
                // File.Replace swaps new content into an existing file, and File.Move handles
                // first writes, since Replace needs the destination to exist.
                if (File.Exists(path))
                    File.Replace(temporaryPath, path, destinationBackupFileName: null);
                else
                    File.Move(temporaryPath, path);
            }
            finally
            {
                try
                {
                    // After a successful rename the temporary file no longer exists, so this only
                    // removes it when writing or renaming failed; a failed delete is logged, not
                    // thrown.
                    if (File.Exists(temporaryPath))
                        File.Delete(temporaryPath);
                }
                catch (Exception ex)
                {
                    AppLogger.Warning("Could not remove temporary backup file.", ex);
                }
            }
        }

        internal static async Task<byte[]> ReadAllBytesAsync(string path, CancellationToken token)
        {
            // FileShare.Read lets other readers open the file during the read but blocks writers.
            using var fs = new FileStream(
                path, FileMode.Open, FileAccess.Read, FileShare.Read,
                bufferSize: 81920, useAsync: true);
            using var mem = new MemoryStream();
            await fs.CopyToAsync(mem, bufferSize: 81920, token).ConfigureAwait(false);
            return mem.ToArray();
        }
    }
}
