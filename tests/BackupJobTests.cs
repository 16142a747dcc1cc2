/*
 * Runs the whole backup service against the shared Dovecot IMAP fixture and checks what it leaves
 * behind. Each test puts messages on the server for its own random user, runs the service through
 * Run, then reads the stored files, the index database and the progress messages. The checks cover
 * incremental UID tracking, the UIDVALIDITY reset, duplicate skipping, date ranges, the
 * free-edition cap, validation, sign-in failure and cancellation. BackupRuleTests drives the
 * message processor and free-tier limiter directly, with no server.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using ImapBackupTool.Common.Helpers;
using ImapBackupTool.Common.Models;
using ImapBackupTool.Core.Backup;
using ImapBackupTool.Core.Composition;
using ImapBackupTool.Core.Licensing;
using ImapBackupTool.Core.Services;
using ImapBackupTool.Storage;
using ImapBackupTool.Tests.Support;
using Xunit;

namespace ImapBackupTool.Tests
{
    /// <summary>
    /// All tests in one xUnit collection share the Dovecot fixture and do not run in parallel with
    /// each other.
    /// </summary>
    [Collection(DovecotCollection.Name)]
    public sealed class BackupJobTests : IDisposable
    {
        private readonly Dovecot _server;
        /// <summary>
        /// xUnit builds a new instance for each test, so every test gets its own directory and,
        /// below, its own mailbox user on the shared server.
        /// </summary>
        private readonly string _dir = Path.Combine(Path.GetTempPath(), "backup-" + Guid.NewGuid().ToString("N"));
        private readonly string _user = "u" + Guid.NewGuid().ToString("N").Substring(0, 10) + "@example.test";
        private readonly DatabaseService _database;
        private readonly List<string> _reports = new List<string>();

        public BackupJobTests(Dovecot server)
        {
            _server = server;
            // The database file sits inside _dir, so Dispose removes it along with the stored
            // backups and keys.
            _database = new DatabaseService(Path.Combine(_dir, "index.db"));
        }

        public void Dispose() => Directory.Delete(_dir, true);

        /// <summary>
        /// Destination is _dir with the backup container folder added, and this same value is what
        /// the account's StoragePath is compared with.
        /// </summary>
        private string Destination => AppSettings.EnsureBackupContainerPath(_dir);

        /// <summary>
        /// ssl picks between the fixture's IMAPS and plain IMAP ports. Most tests use SSL, and the
        /// first test uses the plain port to check that port and UseSsl are recorded.
        /// </summary>
        private BackupOptions Options(bool ssl = true) => new BackupOptions
        {
            Email = _user, ImapHost = _server.Host, Port = ssl ? _server.ImapsPort : _server.ImapPort, UseSsl = ssl,
            DestinationPath = Destination
        };

        /// <summary>
        /// A new StorageService is built for each call, with its keys under _dir. Every status
        /// message is added to _reports before onReport sees the report.
        /// </summary>
        private Task<Result<BackupJob>> Run(BackupOptions options, string password = Dovecot.Password, Action<BackupProgressInfo> onReport = null,
            CancellationToken token = default)
        {
            var storage = new StorageService(options.DestinationPath, options.UseCompression, options.UseEncryption, Path.Combine(_dir, "keys"));
            return BackupServiceFactory.Create(_database, storage).RunAsync(options, password,
                new Support.Progress<BackupProgressInfo>(p => { _reports.Add(p.StatusMessage); onReport?.Invoke(p); }), token);
        }

        private byte[] Put(string folder, string id, DateTime date, bool html = false, bool attachment = false)
        {
            var message = Mail.Message(id, "Subject " + id, date, html, attachment);
            _server.Save(_user, folder, message);
            return message;
        }

        /// <summary>
        /// The pattern "*.eml*" also matches names with more after .eml, and the search covers all
        /// folders under the account's Emails directory.
        /// </summary>
        private string[] StoredFiles() => Directory.GetFiles(Path.Combine(Destination, "Accounts", _user, "Emails"), "*.eml*", SearchOption.AllDirectories);

        [Fact]
        public async Task BackupSavesEveryMessageAndRecordsTheRun()
        {
            _server.CreateFolder(_user, "Work");
            var originals = new Dictionary<string, byte[]>
            {
                ["in1@example.test"] = Put("INBOX", "in1", new DateTime(2026, 1, 5, 10, 0, 0), html: true, attachment: true),
                ["in2@example.test"] = Put("INBOX", "in2", new DateTime(2026, 2, 10, 12, 30, 0)),
                ["wk1@example.test"] = Put("Work", "wk1", new DateTime(2026, 3, 4, 8, 0, 0))
            };

            var result = await Run(Options(ssl: false));

            Assert.True(result.IsSuccess, result.ErrorMessage);
            Assert.Equal(BackupStatus.Completed, result.Value.Status);
            Assert.Equal(3, result.Value.EmailsProcessed);
            Assert.Contains("Backup completed successfully.", _reports);
            var messages = await _database.GetMessagesByAccountAsync(_user);
            Assert.Equal(3, messages.Count);
            foreach (var message in messages)
            {
                // The stored file, read raw, hashes the same as the original, so this run writes
                // the messages unchanged. The database keeps that same hash.
                Assert.Equal(ContentHash.Compute(originals[message.MessageId]), ContentHash.Compute(File.ReadAllBytes(message.FilePath)));
                Assert.Equal(message.FileHash, ContentHash.Compute(originals[message.MessageId]));
                Assert.Equal(message.MessageId.StartsWith("wk") ? "Work" : "INBOX", message.FolderId);
                // The parent directory is the sent month, for example 2026-01 for in1, and the
                // file name is the UID followed by .eml.
                Assert.Equal(message.DateSent.ToString("yyyy-MM"), Path.GetFileName(Path.GetDirectoryName(message.FilePath)));
                Assert.Equal(message.Uid + ".eml", Path.GetFileName(message.FilePath));
            }
            Assert.Equal("Subject in1", messages.Single(m => m.MessageId == "in1@example.test").Subject);

            var folders = (await _database.GetFoldersForAccountAsync(_user)).ToList();
            Assert.Equal(new[] { "INBOX", "Work" }, folders.Select(f => f.FullPath));
            // Folders come back INBOX first, with 2 and 1 messages, matching what was put on the
            // server.
            Assert.Equal(new[] { 2, 1 }, folders.Select(f => f.EmailCount));
            var inbox = await _database.GetSyncStateAsync(_user, "INBOX");
            // A fresh INBOX holds UIDs 1 and 2, so the last UID synced is 2.
            Assert.Equal(2u, inbox.LastUid);
            Assert.Equal("Completed", inbox.Status);
            Assert.NotEqual(0u, inbox.UidValidity);
            // The folder directory name carries the UIDVALIDITY value, so a recreated folder
            // writes to a different directory.
            Assert.StartsWith("INBOX_uidvalidity-" + inbox.UidValidity + "-",
                Path.GetFileName(Path.GetDirectoryName(Path.GetDirectoryName(messages.First(m => m.FolderId == "INBOX").FilePath))));

            var job = (await _database.GetRecentJobsAsync()).Single(j => j.AccountId == _user);
            Assert.Equal(BackupStatus.Completed, job.Status);
            Assert.Equal(3, job.EmailsProcessed);
            Assert.NotNull(job.CompletedAt);
            var account = await _database.GetAccountByIdAsync(_user);
            Assert.Equal(_server.ImapPort, account.Port);
            Assert.False(account.UseSsl);
            Assert.Equal(3, account.TotalBacked);
            Assert.NotNull(account.LastBackupAt);
            Assert.Equal(Destination, account.StoragePath);
        }

        [Fact]
        public async Task IncrementalRunsSaveOnlyNewMessagesUntilUidValidityChanges()
        {
            _server.CreateFolder(_user, "Work");
            Put("Work", "a", new DateTime(2026, 3, 1));
            Put("Work", "b", new DateTime(2026, 3, 2));
            Assert.Equal(2, (await Run(Options())).Value.EmailsProcessed);

            // Nothing new is past the recorded LastUid, so a second run saves nothing.
            Assert.Equal(0, (await Run(Options())).Value.EmailsProcessed);

            Put("Work", "c", new DateTime(2026, 3, 3));
            // Only c (UID 3) is past LastUid 2.
            Assert.Equal(1, (await Run(Options())).Value.EmailsProcessed);
            Assert.Equal(3, StoredFiles().Length);
            var before = (await _database.GetSyncStateAsync(_user, "Work")).UidValidity;

            // A recreated folder has a new UIDVALIDITY: its old UIDs no longer count.
            _server.DeleteFolder(_user, "Work");
            _server.CreateFolder(_user, "Work");
            Put("Work", "a", new DateTime(2026, 3, 1));
            // The new "a" has UID 1, below the old LastUid of 3. It is still saved because the
            // changed UIDVALIDITY drops the old state, and LastUid restarts at 1.
            Assert.Equal(1, (await Run(Options())).Value.EmailsProcessed);
            var after = await _database.GetSyncStateAsync(_user, "Work");
            Assert.NotEqual(before, after.UidValidity);
            Assert.Equal(1u, after.LastUid);
            // Four files remain: the old three plus the new copy, which lands beside them instead
            // of overwriting 1.eml.
            Assert.Equal(4, StoredFiles().Length);
        }

        [Fact]
        public async Task SkipDuplicatesSkipsOnlyMessagesWithAnIntactStoredCopy()
        {
            var message = Put("INBOX", "dup", new DateTime(2026, 1, 1));
            // The same bytes saved twice give two UIDs with identical content, so the second
            // counts as a duplicate.
            _server.Save(_user, "INBOX", message);
            var options = Options();
            options.SkipDuplicates = true;

            var first = await Run(options);
            Assert.Equal(1, first.Value.EmailsProcessed);
            Assert.Equal(1, first.Value.EmailsSkipped);

            // With the stored copy deleted, a third copy (UID 3, the only one past LastUid) is
            // saved instead of skipped. A duplicate is only skipped while its file still exists.
            File.Delete(StoredFiles().Single());
            _server.Save(_user, "INBOX", message);
            var second = await Run(options);
            Assert.Equal(1, second.Value.EmailsProcessed);
            Assert.Equal(0, second.Value.EmailsSkipped);
        }

        [Fact]
        public async Task DateRangeKeepsWholeDaysBetweenItsBounds()
        {
            // The bounds are whole days. 23:59 on the 3rd and 00:00 on the 6th fall outside, while
            // 00:00 on the 4th and 23:59 on the 5th fall inside. Messages outside the range count
            // as skipped, which gives 2 and 2.
            Put("INBOX", "before", new DateTime(2026, 3, 3, 23, 59, 0));
            Put("INBOX", "first", new DateTime(2026, 3, 4, 0, 0, 0));
            Put("INBOX", "last", new DateTime(2026, 3, 5, 23, 59, 0));
            Put("INBOX", "after", new DateTime(2026, 3, 6, 0, 0, 0));
            var options = Options();
            options.UseDateRange = true;
            options.DateFrom = new DateTime(2026, 3, 4);
            options.DateTo = new DateTime(2026, 3, 5);

            var result = await Run(options);

            Assert.Equal(2, result.Value.EmailsProcessed);
            Assert.Equal(2, result.Value.EmailsSkipped);
            Assert.Equal(new[] { "first@example.test", "last@example.test" },
                (await _database.GetMessagesByAccountAsync(_user)).Select(m => m.MessageId).OrderBy(id => id));
        }

        [Fact]
        public async Task FreeEditionStopsEachFolderAtTenAndSaysSo()
        {
            for (int i = 1; i <= 12; i++)
                Put("INBOX", "m" + i, new DateTime(2026, 1, i));
            var progress = new List<BackupProgressInfo>();

            var result = await Run(Options(), onReport: progress.Add);

            // Twelve messages in one folder give 10 saved, the per-folder free cap.
            Assert.Equal(CommercialModePolicy.FreeEmailsPerFolder, result.Value.EmailsProcessed);
            Assert.Equal(10, StoredFiles().Length);
            Assert.Contains(progress, p => p.FreeLimitReached && p.StatusMessage.StartsWith("Free version limit reached"));
            var state = await _database.GetSyncStateAsync(_user, "INBOX");
            Assert.Equal("Incomplete", state.Status);
            // The folder is marked Incomplete with LastUid 10, which leaves UIDs 11 and 12 beyond
            // the synced point.
            Assert.Equal(10u, state.LastUid);
        }

        [Fact]
        public async Task InvalidRequestsFailBeforeAnythingIsRecorded()
        {
            // Each case starts from valid options, changes one thing, and expects the error to
            // mention the given word. The last case enables a date range with no end date.
            var cases = new List<(Action<BackupOptions> change, string password, string message)>
            {
                (o => o.Email = " ", Dovecot.Password, "e-mail"),
                (o => o.ImapHost = "", Dovecot.Password, "IMAP server"),
                (o => { }, "", "password"),
                (o => o.DestinationPath = null, Dovecot.Password, "destination"),
                (o => { o.UseDateRange = true; o.DateFrom = new DateTime(2026, 3, 6); o.DateTo = new DateTime(2026, 3, 5); }, Dovecot.Password, "date range"),
                (o => { o.UseDateRange = true; o.DateFrom = new DateTime(2026, 3, 6); }, Dovecot.Password, "date range")
            };
            foreach (var (change, password, message) in cases)
            {
                var options = Options();
                change(options);
                var result = await Run(options, password);
                Assert.True(result.IsFailure);
                Assert.Contains(message, result.ErrorMessage);
            }
            // Null options are rejected without a progress reporter or token.
            var missing = await BackupServiceFactory.Create(_database, new StorageService(Destination)).RunAsync(null, Dovecot.Password, null);
            Assert.Equal("Backup options are required.", missing.ErrorMessage);
            // None of these failures inserts a job row, unlike the sign-in failure below.
            Assert.Equal(0, await _database.GetTotalJobCountAsync());
        }

        [Fact]
        public async Task WrongPasswordFailsTheJobWithTheServersAnswer()
        {
            var result = await Run(Options(), "not-the-password");

            Assert.True(result.IsFailure);
            // The fixture's host shows up in the message as 127.0.0.1.
            Assert.Contains("Sign-in to 127.0.0.1 failed for " + _user, result.ErrorMessage);
            var job = (await _database.GetRecentJobsAsync()).Single();
            Assert.Equal(BackupStatus.Failed, job.Status);
            Assert.Equal(1, job.ErrorCount);
            // A sign-in failure is recorded as a Failed job with one error, and its summary equals
            // the returned message.
            Assert.Equal(result.ErrorMessage, job.ErrorSummary);
        }

        [Fact]
        public async Task CancelledRunIsRecordedAsCancelled()
        {
            for (int i = 1; i <= 3; i++)
                Put("INBOX", "c" + i, new DateTime(2026, 1, i));
            using (var cancel = new CancellationTokenSource())
            {
                // Cancellation is requested at the first "Backing up" report.
                var result = await Run(Options(), onReport: p => { if (p.StatusMessage.StartsWith("Backing up")) cancel.Cancel(); }, token: cancel.Token);

                Assert.Equal("Backup cancelled.", result.ErrorMessage);
            }
            var job = (await _database.GetRecentJobsAsync()).Single();
            Assert.Equal(BackupStatus.Cancelled, job.Status);
            // The test expects exactly one message saved after the cancel request, with LastUid
            // advanced to match it.
            Assert.Equal(1, job.EmailsProcessed);
            Assert.Equal(1u, (await _database.GetSyncStateAsync(_user, "INBOX")).LastUid);
        }
    }

    public sealed class BackupRuleTests : IDisposable
    {
        private readonly string _dir = Path.Combine(Path.GetTempPath(), "rules-" + Guid.NewGuid().ToString("N"));

        public void Dispose() => Directory.Delete(_dir, true);

        [Fact]
        public async Task FreeTierSlotIsHandedBackWhenASaveFails()
        {
            var storage = new StorageService(_dir);
            var limiter = new FreeTierEmailLimiter(CommercialModePolicy.Instance);
            // The processor is built by hand with a duplicate checker over a database in _dir, so
            // the limiter can be inspected between calls.
            var processor = new BackupMessageProcessor(storage, new BackupDuplicateChecker(new DatabaseService(Path.Combine(_dir, "index.db")), storage),
                new BackupOptions { AccountId = "a@example.test" }, limiter);

            // Empty EML bytes make ProcessAsync throw. Remaining stays at 10 afterward, so a slot
            // taken for a failed save is returned.
            await Assert.ThrowsAsync<InvalidOperationException>(() => processor.ProcessAsync("INBOX", 1, 7,
                new DownloadedEmail { EmlBytes = new byte[0], DateSent = new DateTime(2026, 1, 1) }, CancellationToken.None));
            Assert.Equal(10, limiter.Remaining("INBOX"));

            // Ten successful saves use up all ten slots for INBOX.
            for (uint uid = 1; uid <= 10; uid++)
                Assert.Equal(MessageBackupStatus.Saved, (await processor.ProcessAsync("INBOX", uid, 7,
                    new DownloadedEmail { EmlBytes = Mail.Message("m" + uid, "s", new DateTime(2026, 1, 1)), DateSent = new DateTime(2026, 1, 1) },
                    CancellationToken.None)).Status);
            var eleventh = await processor.ProcessAsync("INBOX", 11, 7,
                new DownloadedEmail { EmlBytes = Mail.Message("m11", "s", new DateTime(2026, 1, 1)) }, CancellationToken.None);
            // The eleventh message is refused with LimitReached and no record, rather than
            // throwing.
            Assert.Equal(MessageBackupStatus.LimitReached, eleventh.Status);
            Assert.Null(eleventh.Record);
        }
    }
}
