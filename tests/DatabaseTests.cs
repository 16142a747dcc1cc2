/*
 * Exercises DatabaseService on a new database file whose folders do not yet exist. The tests cover
 * job history ordering and counts, account save, update and soft delete, folder upserts, and
 * message indexing. Each test writes rows through the service's own insert and save methods and
 * reads them back through its queries. Message existence lookups are checked across accounts, and
 * per-account indexes are checked by file path.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using ImapBackupTool.Common.Models;
using ImapBackupTool.Storage;
using Xunit;

namespace ImapBackupTool.Tests
{
    public sealed class DatabaseTests : IDisposable
    {
        private readonly string _dir = Path.Combine(Path.GetTempPath(), "db-" + Guid.NewGuid().ToString("N"));
        private readonly DatabaseService _database;

        /// <summary>
        /// Both _dir and the nested Database folder are missing, so the service has to create them.
        /// </summary>
        public DatabaseTests() => _database = new DatabaseService(Path.Combine(_dir, "Database", "index.db"));

        public void Dispose() => Directory.Delete(_dir, true);

        /// <summary>
        /// minutesAgo sets StartedAt so the test controls which jobs count as newest.
        /// </summary>
        private static BackupJob Job(BackupStatus status, int processed, int minutesAgo) => new BackupJob
        {
            AccountId = "a", AccountEmail = "a@example.test", Status = status, EmailsProcessed = processed,
            StartedAt = DateTime.UtcNow.AddMinutes(-minutesAgo), SaveFormat = ExportFormat.OST
        };

        [Fact]
        public async Task HistoryListsNewestJobsFirstAndCountsThemByStatus()
        {
            var running = Job(BackupStatus.Running, 0, 1);
            foreach (var job in new[] { Job(BackupStatus.Completed, 5, 40), Job(BackupStatus.Completed, 3, 30), Job(BackupStatus.Failed, 2, 20), running })
                Assert.True(await _database.InsertJobAsync(job));
            // The update changes the same object, matched by running.Id, from Running to
            // Cancelled.
            running.Status = BackupStatus.Cancelled;
            running.CompletedAt = DateTime.UtcNow;
            running.ErrorSummary = "Backup was cancelled by user.";
            Assert.True(await _database.UpdateJobAsync(running));

            // With a limit of 3, the newest three are the cancelled job (1 minute), the failed one
            // (20) and the completed one (30). The 40-minute job drops out.
            var recent = (await _database.GetRecentJobsAsync(3)).ToList();

            Assert.Equal("Cancelled Failed Completed", string.Join(" ", recent.Select(j => j.Status)));
            Assert.Equal(running.Id, recent[0].Id);
            Assert.Equal("Backup was cancelled by user.", recent[0].ErrorSummary);
            Assert.NotNull(recent[0].CompletedAt);
            // The failed job never had CompletedAt set, so it stays null after the round trip.
            Assert.Null(recent[1].CompletedAt);
            Assert.Equal(ExportFormat.OST, recent[1].SaveFormat);
            // SessionType was never set on these jobs and comes back as "Backup".
            Assert.Equal("Backup", recent[1].SessionType);
            Assert.Equal(4, await _database.GetTotalJobCountAsync());
            // Only Completed jobs count as successful and only Failed as failed, so the cancelled
            // job is in neither count. The email total adds every job, failed ones included: 5 + 3
            // + 2 + 0 = 8.
            Assert.Equal(2, await _database.GetSuccessfulJobCountAsync());
            Assert.Equal(1, await _database.GetFailedJobCountAsync());
            Assert.Equal(8, await _database.GetTotalEmailsBackedUpAsync());
        }

        [Fact]
        public async Task AccountsAreSavedUpdatedAndSoftDeleted()
        {
            var older = new EmailAccount { Id = "old", Email = "old@example.test", CreatedAt = DateTime.UtcNow.AddDays(-1) };
            var account = new EmailAccount { Id = "acc", Email = "a@example.test", ImapHost = "imap.example.test", Port = 143, UseSsl = false };
            Assert.True(await _database.SaveAccountAsync(older));
            Assert.True(await _database.SaveAccountAsync(account));
            account.LastBackupAt = new DateTime(2026, 3, 1, 8, 0, 0, DateTimeKind.Utc);
            account.TotalBacked = 12;
            // A second save with the same Id updates the existing row instead of adding one.
            Assert.True(await _database.SaveAccountAsync(account));

            var loaded = await _database.GetAccountByIdAsync("acc");
            Assert.Equal(("a@example.test", "imap.example.test", 143, false, true, 12), (loaded.Email, loaded.ImapHost, loaded.Port, loaded.UseSsl, loaded.IsActive, loaded.TotalBacked));
            // The loaded time is turned to UTC before the comparison, since only the instant is
            // being checked.
            Assert.Equal(account.LastBackupAt, loaded.LastBackupAt.Value.ToUniversalTime());
            Assert.Equal(new[] { "acc", "old" }, (await _database.GetAllAccountsAsync()).Select(a => a.Id));

            // Deletion is soft. The account leaves GetAllAccountsAsync but is still found by id,
            // with IsActive false.
            Assert.True(await _database.DeleteAccountAsync("acc"));
            Assert.Equal(new[] { "old" }, (await _database.GetAllAccountsAsync()).Select(a => a.Id));
            Assert.False((await _database.GetAccountByIdAsync("acc")).IsActive);
            // An unknown id returns false on delete and null on lookup.
            Assert.False(await _database.DeleteAccountAsync("missing"));
            Assert.Null(await _database.GetAccountByIdAsync("missing"));
        }

        [Fact]
        public async Task FoldersAndMessagesAreIndexedForLookupAndExport()
        {
            // A second account makes it possible to see which queries filter by account.
            foreach (var id in new[] { "acc", "other" })
                await _database.SaveAccountAsync(new EmailAccount { Id = id, Email = id + "@example.test" });
            await _database.SaveFolderAsync("acc", new FolderItem { FullPath = "INBOX", DisplayName = "Inbox", EmailCount = 1 });
            // Saving the same FullPath again replaces the earlier values, so one folder remains,
            // with count 2 and IsSelected false.
            await _database.SaveFolderAsync("acc", new FolderItem { FullPath = "INBOX", DisplayName = "Inbox", EmailCount = 2, IsSelected = false });
            var folder = Assert.Single(await _database.GetFoldersForAccountAsync("acc"));
            Assert.Equal(("INBOX", "Inbox", 2, false), (folder.FullPath, folder.DisplayName, folder.EmailCount, folder.IsSelected));

            var inbox = Path.Combine(_dir, "INBOX", "1.eml");
            var work = Path.Combine(_dir, "Work", "1.eml");
            // The subject keeps its spaces in the message row, but the subject index below trims
            // it to "Hello".
            Assert.True(await _database.InsertMessageAsync("acc", "INBOX", 1, "m1@example.test", " Hello ", "bob@example.test",
                new DateTime(2026, 1, 5, 10, 0, 0), inbox, "hash1", 100));
            // Both records share account, folder and UID. One row survives, holding the later
            // values (Subject "Report", SizeBytes 50), so acc has 2 messages.
            await _database.BulkInsertMessagesAsync(new[]
            {
                new MessageRecord { AccountId = "acc", FolderId = "Work", Uid = 1, MessageId = "m2@example.test", Subject = "Old", DateSent = DateTime.Now, FilePath = work, FileHash = "hash2" },
                new MessageRecord { AccountId = "acc", FolderId = "Work", Uid = 1, MessageId = "m2@example.test", Subject = "Report", DateSent = DateTime.Now, FilePath = work, FileHash = "hash2", SizeBytes = 50 }
            });
            // The other account's message is still found by hash and by Message-ID, so those
            // lookups are not filtered by account.
            await _database.InsertMessageAsync("other", "INBOX", 1, "m3@example.test", "", "", DateTime.Now, "x.eml", "hash3", 1);

            var messages = await _database.GetMessagesByAccountAsync("acc");
            Assert.Equal(2, await _database.GetMessageCountAsync("acc"));
            var first = messages.Single(m => m.Uid == 1 && m.FolderId == "INBOX");
            Assert.Equal((" Hello ", new DateTime(2026, 1, 5, 10, 0, 0), "hash1", 100L), (first.Subject, first.DateSent, first.FileHash, first.SizeBytes));
            Assert.Equal(50L, messages.Single(m => m.FolderId == "Work").SizeBytes);
            Assert.True(await _database.MessageExistsByHashAsync("hash3"));
            Assert.False(await _database.MessageExistsByHashAsync("hash9"));
            Assert.True(await _database.MessageExistsByMessageIdAsync("m2@example.test"));
            Assert.False(await _database.MessageExistsByMessageIdAsync("m9@example.test"));
            // Of the 254 ids asked for, only the two stored ones come back. The blank and null
            // entries are ignored.
            var asked = Enumerable.Range(0, 250).Select(i => "n" + i + "@example.test").Concat(new[] { "m1@example.test", "m3@example.test", " ", null });
            Assert.Equal(new[] { "m1@example.test", "m3@example.test" }, (await _database.GetExistingMessageIdsAsync(asked)).OrderBy(id => id));
            Assert.Equal(new[] { work }, await _database.GetMessagePathsByHashAsync("acc", "Work", "hash2"));

            // With one row per page, both entries still come back, so the paging must walk every
            // row.
            var subjects = await _database.GetMessageFileSubjectIndexAsync("acc", pageSize: 1);
            Assert.Equal("Hello", subjects[inbox]);
            Assert.Equal("Report", subjects[work]);
            var folders = await _database.GetMessageFileFolderIndexAsync("acc");
            Assert.Equal(("INBOX", "Work"), (folders[inbox], folders[work]));
            // A blank account id gives an empty index.
            Assert.Empty(await _database.GetMessageFileSubjectIndexAsync(" "));
        }
    }
}
