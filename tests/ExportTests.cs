/*
 * Stores messages compressed and encrypted through StorageService and records them in the index.
 * It then exports them with BackupExportService under the default free-edition policy. The tests
 * check the planned export paths, the files written for each format and layout, and the text
 * listing after each file's header. They also check the free per-folder cap, how
 * ExportMailboxLayout groups and names files, and the errors for missing, unsupported or damaged
 * backups.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using ImapBackupTool.Common.Helpers;
using ImapBackupTool.Common.Models;
using ImapBackupTool.Core.Export;
using ImapBackupTool.Core.Licensing;
using ImapBackupTool.Storage;
using ImapBackupTool.Tests.Support;
using Xunit;

namespace ImapBackupTool.Tests
{
    public sealed class ExportTests : IDisposable
    {
        private const string Account = "alice@example.test";
        private readonly string _dir = Path.Combine(Path.GetTempPath(), "export-" + Guid.NewGuid().ToString("N"));
        private readonly StorageService _storage;
        private readonly DatabaseService _database;

        public ExportTests()
        {
            // Compression and encryption are both on, and stored files end in .enc, which is what
            // the cap test searches for.
            _storage = new StorageService(Path.Combine(_dir, "backup"), true, true, Path.Combine(_dir, "keys"));
            _database = new DatabaseService(Path.Combine(_dir, "index.db"));
            // The constructor cannot await, so Wait makes sure the account row exists before any
            // export.
            _database.SaveAccountAsync(new EmailAccount { Id = Account, Email = Account }).Wait();
        }

        public void Dispose() => Directory.Delete(_dir, true);

        private async Task<string> Store(string folder, uint uid, byte[] message, string subject)
        {
            // The storage path adds a uidvalidity part, while the index row below records just the
            // folder name.
            var saved = (await _storage.SaveEmlAsync(Account, folder + "/uidvalidity-5", uid, new DateTime(2026, 1, 5), message)).Value;
            await _database.InsertMessageAsync(Account, folder, uid, "m" + uid, subject, "bob@example.test", new DateTime(2026, 1, 5),
                saved.FilePath, saved.Sha256Hash, message.Length);
            return saved.FilePath;
        }

        private Task<Result<ExportMailboxPlan>> Export(ExportFormat format, ExportLayoutMode layout, string account = Account)
            => new BackupExportService(_storage, _database, CommercialModePolicy.Instance).ExportAsync(account, format,
                new ExportOptions { LayoutMode = layout, AccountEmail = Account, OutputFolder = Path.Combine(_dir, "out") });

        [Theory]
        [InlineData(ExportFormat.PST, ExportLayoutMode.OneFilePerEmail, "SM")]
        [InlineData(ExportFormat.PST, ExportLayoutMode.OneFilePerFolder, "SM")]
        [InlineData(ExportFormat.OST, ExportLayoutMode.OneFilePerEmail, "SO")]
        [InlineData(ExportFormat.OST, ExportLayoutMode.OneFilePerFolder, "SO")]
        public async Task ExportWritesEachPlannedFileWithEveryMessage(ExportFormat format, ExportLayoutMode layout, string clientMagic)
        {
            await Store("INBOX", 1, Mail.Message("m1", "Quarterly report", new DateTime(2026, 1, 5), html: true, attachment: true, cc: "Carol <carol@example.test>"), "Quarterly report");
            await Store("INBOX", 2, Mail.Message("m2", "Lunch", new DateTime(2026, 1, 6)), "Lunch");
            await Store("Work", 3, Mail.Message("m3", "Kickoff", new DateTime(2026, 1, 7), to: "Alice <alice@example.test>, Dave <dave@example.test>"), "Kickoff");
            var reports = new List<int>();

            // The session folder goes under the account folder, where '@' becomes "_at_".
            var result = await new BackupExportService(_storage, _database, CommercialModePolicy.Instance).ExportAsync(Account, format,
                new ExportOptions { LayoutMode = layout, AccountEmail = Account, OutputFolder = Path.Combine(_dir, "out"), ExportSessionFolder = "session" },
                new Support.Progress<ExportProgressInfo>(p => reports.Add(p.PercentComplete)));

            Assert.True(result.IsSuccess, result.ErrorMessage);
            var plan = result.Value;
            Assert.Equal(Path.Combine(_dir, "out", "alice_at_example.test", "session"), plan.ExportRoot);
            Assert.Equal(new[] { "INBOX", "Work" }, plan.Folders.Select(f => f.OutputFolderName));
            var extension = format == ExportFormat.PST ? ".pst" : ".ost";
            // One file per email gives FileBaseName plus the extension inside each folder. One
            // file per folder gives a single Mailbox.pst for PST, but one INBOX.ost and one
            // Work.ost inside their folders for OST.
            var expected = layout == ExportLayoutMode.OneFilePerEmail
                ? plan.Folders.SelectMany(f => f.Emails.Select(e => Path.Combine(f.OutputFolderName, e.FileBaseName + extension)))
                : format == ExportFormat.PST ? new[] { "Mailbox.pst" } : new[] { Path.Combine("INBOX", "INBOX.ost"), Path.Combine("Work", "Work.ost") };
            var files = Directory.GetFiles(plan.ExportRoot, "*", SearchOption.AllDirectories);
            Assert.Equal(expected.OrderBy(f => f), files.Select(f => f.Substring(plan.ExportRoot.Length + 1)).OrderBy(f => f));
            // The last progress report is 100 percent.
            Assert.Equal(100, reports.Last());

            var listing = string.Concat(files.Select(f =>
            {
                var bytes = File.ReadAllBytes(f);
                Assert.Equal("!BDN", Encoding.ASCII.GetString(bytes, 0, 4));
                Assert.Equal(clientMagic, Encoding.ASCII.GetString(bytes, 8, 2));
                // Each file must start with "!BDN" and carry the format's two client bytes at
                // offset 8. Everything from offset 564 on is read as text and joined across files,
                // so the counts below cover the whole export.
                return Encoding.UTF8.GetString(bytes, 564, bytes.Length - 564);
            }));
            // Three messages appear in total, whatever the layout.
            Assert.Equal(3, listing.Split('\n').Count(line => line.TrimStart().StartsWith("Message ")));
            // In the free edition every body is replaced by the watermark line.
            Assert.Equal(3, listing.Split('\n').Count(line => line.Contains("Body: [" + EmailExportWatermark.WatermarkText + " - Free Edition]")));
            foreach (var text in new[] { "Subject: Quarterly report", "Subject: Lunch", "Subject: Kickoff", "SenderEmailAddress: bob@example.test",
                                         "SenderName: Bob Sender", "PidTagEmailAddress: carol@example.test", "PidTagEmailAddress: dave@example.test",
                                         "DisplayTo: Alice; Carol", "PidTagAttachLongFilename: report.pdf", "PidTagAttachMimeTag: application/pdf",
                                         "PidTagAttachSize: 19", "PidTagInternetMessageId: m1@example.test",
                                         "PidTagTransportMessageHeaders: From: Bob Sender <bob@example.test>" })
                Assert.Contains(text, listing);
        }

        [Fact]
        public async Task FreeEditionExportsTenFilesPerFolder()
        {
            for (uint uid = 1; uid <= 12; uid++)
                await Store("INBOX", uid, Mail.Message("m" + uid, "Note " + uid, new DateTime(2026, 1, 5)), "Note " + uid);

            var result = await Export(ExportFormat.PST, ExportLayoutMode.OneFilePerFolder);

            Assert.Equal(CommercialModePolicy.FreeEmailsPerFolder, result.Value.TotalEmails);
            var listing = File.ReadAllText(Path.Combine(result.Value.ExportRoot, "Mailbox.pst"));
            Assert.Equal(10, listing.Split('\n').Count(line => line.TrimStart().StartsWith("Message ")));
            // With the constructor argument true, LimitEmailFiles keeps all 12 stored files. So
            // the backup holds all twelve, and only the export was capped at 10.
            Assert.Equal(12, new CommercialModePolicy(true).LimitEmailFiles(Directory.GetFiles(_dir, "*.enc", SearchOption.AllDirectories),
                await _database.GetMessageFileFolderIndexAsync(Account)).Count);
        }

        [Fact]
        public async Task PlanGroupsFilesByRecordedFolderWithUniqueNames()
        {
            var root = Path.Combine(_dir, "Emails");
            // This local File hides System.IO.File, which is why the full name is written out
            // inside it.
            string File(string folder, string name)
            {
                var path = Path.Combine(root, folder, "2026-01", name);
                Directory.CreateDirectory(Path.GetDirectoryName(path));
                System.IO.File.WriteAllText(path, "x");
                return path;
            }
            var a = File("Sent_Items-abc", "1.eml");
            var b = File("Sent_Items-abc", "2.eml");
            var c = File("Archive_2025-def", "1.eml");
            // gone.eml does not exist and outside.eml lies outside root, and neither appears in
            // the three planned emails.
            var files = new[] { a, b, c, Path.Combine(root, "gone.eml"), Path.Combine(_dir, "outside.eml") };
            // a's subject is trimmed, so a and b both become "Same", and the second gets "Same
            // (2)". c has no subject entry and gets "(No subject)".
            var subjects = new Dictionary<string, string> { [a] = " Same ", [b] = "Same" };
            // c has no recorded folder. Its folder comes from its directory, "Archive_2025-def",
            // displayed with the underscore as a space. Sent/Items takes "Sent" from
            // FolderDisplayNames.
            var folders = new Dictionary<string, string> { [a] = "Sent/Items", [b] = "Sent/Items" };

            var plan = ExportMailboxLayout.Build(root, files, new ExportOptions
            {
                OutputFolder = "out", AccountEmail = "a@b.test", ExportSessionFolder = "s/1",
                FolderDisplayNames = { ["Sent/Items"] = "Sent" }
            }, subjects, folders);

            // The '@' in the account and the '/' in the session folder are both replaced in the
            // root path.
            Assert.Equal(Path.Combine("out", "a_at_b.test", "s_1"), plan.ExportRoot);
            Assert.Equal(3, plan.TotalEmails);
            Assert.Equal(new[] { "Archive 2025-def", "Sent" }, plan.Folders.Select(f => f.DisplayName));
            Assert.Equal(new[] { "Archive_2025-def", "Sent/Items" }, plan.Folders.Select(f => f.FullImapPath));
            Assert.Equal(new[] { "Same", "Same (2)" }, plan.Folders[1].Emails.Select(e => e.FileBaseName));
            Assert.Equal("(No subject)", plan.Folders[0].Emails.Single().Subject);

            // SelectedFolderPaths keeps only the listed IMAP paths in the plan.
            var selected = ExportMailboxLayout.Build(root, files, new ExportOptions { SelectedFolderPaths = { "Sent/Items" } }, subjects, folders);
            Assert.Equal(new[] { "Sent/Items" }, selected.Folders.Select(f => f.FullImapPath));
        }

        [Fact]
        public async Task ExportFailsClearlyWithoutAReadableBackup()
        {
            Assert.Equal("No backup was found for account bob@example.test.", (await Export(ExportFormat.PST, ExportLayoutMode.OneFilePerEmail, "bob@example.test")).ErrorMessage);
            var path = await Store("INBOX", 1, Mail.Message("m1", "Broken", new DateTime(2026, 1, 5)), "Broken");
            // MBOX is refused even when a backup exists.
            Assert.Equal("MBOX export is not available; choose PST or OST.", (await Export(ExportFormat.MBOX, ExportLayoutMode.OneFilePerEmail)).ErrorMessage);

            var bytes = System.IO.File.ReadAllBytes(path);
            // Flipping one bit at the end of the encrypted file makes authentication fail, and the
            // error is passed up through both prefixes.
            bytes[bytes.Length - 1] ^= 0x01;
            System.IO.File.WriteAllBytes(path, bytes);
            Assert.Equal("OST export failed: Failed to read EML: Encrypted backup authentication failed.",
                (await Export(ExportFormat.OST, ExportLayoutMode.OneFilePerFolder)).ErrorMessage);

            System.IO.File.Delete(path);
            // The index row is still there, but with its file gone no message is left to export.
            Assert.Equal("The backup of account " + Account + " holds no messages to export.", (await Export(ExportFormat.PST, ExportLayoutMode.OneFilePerEmail)).ErrorMessage);
        }
    }
}
