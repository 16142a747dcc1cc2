/*
 * Tests StorageService against its own temporary folder: saving and reading messages under every
 * mix of compression and encryption, the errors for tampered, missing or empty input, per-account
 * and total size counts with byte formatting, and the failed-UID log. Each test builds its
 * services through Storage(), which puts the storage root and the key folder under _dir. xUnit
 * creates a new class instance for each test, so every test gets its own _dir, and Dispose deletes
 * it afterwards.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using ImapBackupTool.Common.Helpers;
using ImapBackupTool.Storage;
using ImapBackupTool.Tests.Support;
using Xunit;

namespace ImapBackupTool.Tests
{
    public sealed class StorageTests : IDisposable
    {
        /// <summary>
        /// The GUID in "N" format makes each instance's folder unique.
        /// </summary>
        private readonly string _dir = Path.Combine(Path.GetTempPath(), "storage-" + Guid.NewGuid().ToString("N"));
        private readonly byte[] _message = Mail.Message("s1", "Stored", new DateTime(2026, 2, 3), html: true, attachment: true);

        public void Dispose() => Directory.Delete(_dir, true);

        /// <summary>
        /// Root and keys are sibling folders under _dir, so every service made in one test shares
        /// the same keys.
        /// </summary>
        private StorageService Storage(bool compress = false, bool encrypt = false)
            => new StorageService(Path.Combine(_dir, "root"), compress, encrypt, Path.Combine(_dir, "keys"));

        /// <summary>
        /// The expected extensions put .gz before .enc, so with both flags on the name is
        /// .eml.gz.enc.
        /// </summary>
        [Theory]
        [InlineData(false, false, ".eml")]
        [InlineData(true, false, ".eml.gz")]
        [InlineData(false, true, ".eml.enc")]
        [InlineData(true, true, ".eml.gz.enc")]
        public async Task StoredMessageReadsBackToTheOriginalBytes(bool compress, bool encrypt, string extension)
        {
            var storage = Storage(compress, encrypt);
            var saved = await storage.SaveEmlAsync("a@example.test", "INBOX", 7, new DateTime(2026, 2, 3), _message);

            Assert.True(saved.IsSuccess, saved.ErrorMessage);
            // The path ends in a year-month folder from the date, then the UID as the file name,
            // for example 2026-02/7.eml.gz.
            Assert.EndsWith(Path.Combine("2026-02", "7" + extension), saved.Value.FilePath);
            // The hash is taken over the original message bytes, not over the stored file.
            Assert.Equal(ContentHash.Compute(_message), saved.Value.Sha256Hash);
            // The bytes on disk differ from the message exactly when either flag is on, so a plain
            // save is a byte-for-byte copy.
            Assert.Equal(compress || encrypt, !File.ReadAllBytes(saved.Value.FilePath).SequenceEqual(_message));
            // A fresh service with both flags off still reads back all four forms, so reading does
            // not depend on the instance's own flags.
            Assert.Equal(_message, (await Storage().ReadEmlAsync(saved.Value.FilePath)).Value);
            Assert.True(await storage.VerifyIntegrityAsync(saved.Value.FilePath, saved.Value.Sha256Hash));
        }

        [Fact]
        public async Task TamperedOrMissingFilesFailToReadAndVerify()
        {
            var storage = Storage(encrypt: true);
            var saved = (await storage.SaveEmlAsync("a@example.test", "INBOX", 1, new DateTime(2026, 2, 3), _message)).Value;
            var bytes = File.ReadAllBytes(saved.FilePath);
            // Flips the low bit of byte 40 in the encrypted file; the read must then fail
            // authentication instead of returning changed bytes.
            bytes[40] ^= 0x01;
            File.WriteAllBytes(saved.FilePath, bytes);

            var read = await storage.ReadEmlAsync(saved.FilePath);
            Assert.Equal("Failed to read EML: Encrypted backup authentication failed.", read.ErrorMessage);
            Assert.False(await storage.VerifyIntegrityAsync(saved.FilePath, saved.Sha256Hash));
            Assert.StartsWith("File not found: ", (await storage.ReadEmlAsync(saved.FilePath + ".gone")).ErrorMessage);
            Assert.Equal("EML content is empty.", (await storage.SaveEmlAsync("a@example.test", "INBOX", 2, DateTime.Now, new byte[0])).ErrorMessage);
        }

        [Fact]
        public async Task StorageUsageCountsEachAccountAndAttachmentsAreSavedAsGiven()
        {
            var storage = Storage();
            await storage.SaveEmlAsync("a@example.test", "INBOX", 1, new DateTime(2026, 2, 3), _message);
            // The slash in the attachment name becomes an underscore, and the message ID, angle
            // brackets included, is kept as a folder name.
            var attachment = await storage.SaveAttachmentAsync("b@example.test", "<m1@example.test>", "re/port.pdf", new byte[] { 1, 2, 3 });

            Assert.True(attachment.IsSuccess, attachment.ErrorMessage);
            Assert.Equal(Path.Combine(_dir, "root", "Accounts", "b@example.test", "Attachments", "<m1@example.test>", "re_port.pdf"), attachment.Value);
            Assert.Equal(new byte[] { 1, 2, 3 }, File.ReadAllBytes(attachment.Value));
            Assert.Equal(3, storage.GetAccountStorageBytes("b@example.test"));
            Assert.Equal(_message.Length, storage.GetAccountStorageBytes("a@example.test"));
            Assert.Equal(_message.Length + 3, storage.GetTotalStorageBytes());
            // An account with no folder counts as 0 rather than failing.
            Assert.Equal(0, storage.GetAccountStorageBytes("nobody@example.test"));
            // Steps are powers of 1024, with a decimal only when needed: 1536 is 1.5 KB, 1048576
            // is 1 MB, and 1023 stays in bytes.
            Assert.Equal(new[] { "1023 B", "1.5 KB", "1 MB", "2.5 GB" },
                new[] { 1023L, 1536L, 1048576L, 2684354560L }.Select(StorageService.FormatBytes));
        }

        [Fact]
        public void FailedUidsAreLoggedUnderTheirJob()
        {
            var storage = Storage();
            storage.RecordFailedUid("job-1", 42, "INBOX: \"bad\" message");
            // A call with an empty job ID writes nothing, which is why only the job-1 folder
            // exists.
            storage.RecordFailedUid("", 43, "dropped");

            var log = File.ReadAllText(Path.Combine(_dir, "root", "FailedItems", "job-1", "failed_uids.json"));
            // The quotes in the reason are JSON-escaped, and each entry lists uid, reason and time
            // in that order.
            Assert.StartsWith("{\"uid\":42,\"reason\":\"INBOX: \\\"bad\\\" message\",\"time\":\"", log);
            Assert.Single(Directory.GetDirectories(Path.Combine(_dir, "root", "FailedItems")));
        }
    }
}
