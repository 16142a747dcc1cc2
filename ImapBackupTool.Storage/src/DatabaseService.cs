/*
 * Stores and reads the backup tool's records in a SQLite database through Dapper: accounts,
 * folders, cached message metadata, per-folder sync bookmarks and backup/export job history. The
 * constructor works out the database path, creates its directory, builds a pooled connection
 * string and then creates the tables and adds any missing columns before any other method can run.
 * Every data method opens its own connection through OpenConnection, runs one or a few statements
 * and disposes it, so calls share only the connection string. Dates are written as round-trip "o"
 * text, booleans as 1/0 and enums as integers, and the read methods convert them back by hand
 * where Dapper's automatic mapping is not used. The hash and Message-ID existence checks search
 * the whole Messages table, across all accounts and folders.
 */
using Dapper;
using ImapBackupTool.Common.Contracts;
using ImapBackupTool.Common.Models;
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Threading.Tasks;

namespace ImapBackupTool.Storage
{
    /// <summary>
    /// Owns all SQLite access — messages, accounts, folders, sync state,
    /// and backup/export job history. Implements the repository contracts so
    /// callers can remain ignorant of the underlying storage technology.
    /// </summary>
    public class DatabaseService
        : IDisposable, IBackupRepository, IAccountRepository, IJobRepository, IExportMessageRepository
    {
        /// <summary>
        /// Built once by the constructor and reused by every OpenConnection call. Instances hold no
        /// connection object, only this string.
        /// </summary>
        private readonly string _connectionString;
        /// <summary>
        /// Read and set only by Dispose, so that a second Dispose call returns at once.
        /// </summary>
        private bool _disposed;

        // ── Constructor ───────────────────────────────────────────────────────

        public DatabaseService(string dbPath = null)
        {
            // A null argument falls back to the configured application path. Any non-null string,
            // even an empty one, is used as given.
            var resolvedPath = dbPath ?? AppSettings.DatabasePath;
            // GetDirectoryName returns an empty string for a bare file name such as "backup.db",
            // so nothing is created and the file resolves against the current working directory.
            var dir = Path.GetDirectoryName(resolvedPath);
            if (!string.IsNullOrEmpty(dir) && !Directory.Exists(dir))
                Directory.CreateDirectory(dir);

            // Pooled connections with a busy timeout
            _connectionString = $"Data Source={resolvedPath};Version=3;Pooling=True;Max Pool Size=10;Busy Timeout=5000;";
            // Runs on every construction, so each new instance creates any missing tables and adds
            // any missing columns before it can be used. If the database cannot be opened, the
            // exception escapes from the constructor.
            InitialiseSchema();
        }

        // ── Schema ────────────────────────────────────────────────────────────

        private void InitialiseSchema()
        {
            // This connection is used only for setup and is disposed when InitialiseSchema
            // returns.
            using var conn = OpenConnection();

            // FULL synchronous mode trades minor write speed for the guarantee
            // that a committed INSERT survives power loss.
            conn.Execute(@"PRAGMA journal_mode = WAL;");
            // In SQLite, WAL journal mode is stored in the database file and persists, but
            // synchronous and the settings below apply only to the connection that sets them. That
            // is why OpenConnection sets synchronous again on each new connection.
            conn.Execute(@"PRAGMA synchronous   = FULL;");
            // A negative cache_size is a size in KiB rather than in pages, so -16000 asks for
            // about 16 MB of page cache on this connection.
            conn.Execute(@"PRAGMA cache_size     = -16000;");
            // Foreign-key enforcement is a per-connection SQLite setting. It is turned on here for
            // the setup connection; OpenConnection sets only busy_timeout and synchronous.
            conn.Execute(@"PRAGMA foreign_keys   = ON;");
            // Keeps temporary tables and indexes used by queries in memory instead of in temp
            // files.
            conn.Execute(@"PRAGMA temp_store      = MEMORY;");

            // ── Accounts ──────────────────────────────────────────────────────
            conn.Execute(@"
                    CREATE TABLE IF NOT EXISTS Accounts (
                        Id           TEXT PRIMARY KEY,
                        Email        TEXT NOT NULL,
                        ProviderId   TEXT,
                        ImapHost     TEXT,
                        Port         INTEGER DEFAULT 993,
                        UseSsl       INTEGER DEFAULT 1,
                        StoragePath  TEXT,
                        IsActive     INTEGER DEFAULT 1,
                        CreatedAt    TEXT,
                        LastBackupAt TEXT,
                        TotalBacked  INTEGER DEFAULT 0
                    );");

            // ── Folders ───────────────────────────────────────────────────────
            conn.Execute(@"
                    CREATE TABLE IF NOT EXISTS Folders (
                        Id           TEXT PRIMARY KEY,
                        AccountId    TEXT NOT NULL,
                        FullPath     TEXT NOT NULL,
                        DisplayName  TEXT,
                        EmailCount   INTEGER DEFAULT 0,
                        IsIncluded   INTEGER DEFAULT 1,
                        LastSyncedAt TEXT,
                        FOREIGN KEY (AccountId) REFERENCES Accounts(Id)
                    );");

            // ── Messages ──────────────────────────────────────────────────────
            conn.Execute(@"
                    CREATE TABLE IF NOT EXISTS Messages (
                        Id          TEXT PRIMARY KEY,
                        AccountId   TEXT NOT NULL,
                        FolderId    TEXT,
                        UID         INTEGER,
                        MessageId   TEXT,
                        Subject     TEXT,
                        FromAddress TEXT,
                        DateSent    TEXT,
                        FilePath    TEXT,
                        FileHash    TEXT,
                        SizeBytes   INTEGER DEFAULT 0,
                        FOREIGN KEY (AccountId) REFERENCES Accounts(Id)
                    );");

            // ── Sync states (per folder, per account) ─────────────────────────
            // This is the key table that enables efficient incremental backups.
            // Only UIDs that exceed LastUid for this specific folder need fetching.
            conn.Execute(@"
                    CREATE TABLE IF NOT EXISTS SyncStates (
                        Id          TEXT PRIMARY KEY,
                        AccountId   TEXT NOT NULL,
                        FolderId    TEXT,
                        FolderPath  TEXT,
                        LastUid     INTEGER DEFAULT 0,
                        LastSyncAt  TEXT,
                        TotalSynced INTEGER DEFAULT 0,
                        Status      TEXT DEFAULT 'Idle',
                        FOREIGN KEY (AccountId) REFERENCES Accounts(Id)
                    );");

            // ── Backup Jobs ───────────────────────────────────────────────────
            conn.Execute(@"
                    CREATE TABLE IF NOT EXISTS BackupJobs (
                        Id               TEXT PRIMARY KEY,
                        AccountId        TEXT,
                        AccountEmail     TEXT,
                        Status           INTEGER DEFAULT 0,
                        StartedAt        TEXT,
                        CompletedAt      TEXT,
                        EmailsProcessed  INTEGER DEFAULT 0,
                        EmailsSkipped    INTEGER DEFAULT 0,
                        ErrorCount       INTEGER DEFAULT 0,
                        SaveFormat       INTEGER DEFAULT 0,
                        DestinationPath  TEXT,
                        ErrorSummary     TEXT
                    );");

            // Migration: add UidValidity column to existing SyncStates tables that
            // were created before this feature was added.  Safe to run on any DB
            // because the column is only added when it is missing.
            var existingSyncStateCols = conn.Query<string>(
                "SELECT name FROM pragma_table_info('SyncStates');").ToList();
            if (!existingSyncStateCols.Contains("UidValidity",
                    StringComparer.OrdinalIgnoreCase))
            {
                // SQLite allows ADD COLUMN with NOT NULL only when a non-null default is given.
                // The default 0 fills every existing row.
                conn.Execute("ALTER TABLE SyncStates ADD COLUMN UidValidity INTEGER NOT NULL DEFAULT 0;");
            }
            // Migration: add ScopeKey column to SyncStates so backups for different
            // date/UID ranges never share (and corrupt) each other's bookmarks.
            if (!existingSyncStateCols.Contains("ScopeKey",
                    StringComparer.OrdinalIgnoreCase))
            {
                // Existing rows get a NULL ScopeKey after this ALTER.
                conn.Execute("ALTER TABLE SyncStates ADD COLUMN ScopeKey TEXT;");
            }

            // Migration: introduce SessionType/DestinationEmail fields for backup/export records.
            var existingBackupJobCols = conn.Query<string>(
                "SELECT name FROM pragma_table_info('BackupJobs');").ToList();
            // Column names are read again for BackupJobs, because the list above only covers
            // SyncStates.
            if (!existingBackupJobCols.Contains("SessionType", StringComparer.OrdinalIgnoreCase))
            {
                // Rows written before this column existed read back as 'Backup' through the
                // default.
                conn.Execute("ALTER TABLE BackupJobs ADD COLUMN SessionType TEXT NOT NULL DEFAULT 'Backup';");
            }

            // Has no default, so older job rows keep NULL here.
            if (!existingBackupJobCols.Contains("DestinationEmail", StringComparer.OrdinalIgnoreCase))
            {
                // Nullable because only some sessions set a destination address.
                conn.Execute("ALTER TABLE BackupJobs ADD COLUMN DestinationEmail TEXT;");
            }

            // ── Indexes ───────────────────────────────────────────────────────
            conn.Execute(@"CREATE INDEX IF NOT EXISTS IX_Messages_AccountId   ON Messages(AccountId);");
            // Supports the Message-ID lookups in GetExistingMessageIdsAsync and
            // MessageExistsByMessageIdAsync.
            conn.Execute(@"CREATE INDEX IF NOT EXISTS IX_Messages_MessageId   ON Messages(MessageId);");
            // A composite index whose leading columns (AccountId, FolderId) also cover the
            // folder-scoped filters used in GetMessagePathsByHashAsync and
            // BulkInsertMessagesAsync.
            conn.Execute(@"CREATE INDEX IF NOT EXISTS IX_Messages_AccountUID  ON Messages(AccountId, FolderId, UID);");
            // SyncStates is searched by AccountId together with FolderPath, and only AccountId is
            // indexed.
            conn.Execute(@"CREATE INDEX IF NOT EXISTS IX_SyncStates_AccountId ON SyncStates(AccountId);");
            // Indexes job rows by account. The counts and recent-job queries below do not filter
            // on AccountId.
            conn.Execute(@"CREATE INDEX IF NOT EXISTS IX_BackupJobs_AccountId ON BackupJobs(AccountId);");
        }

        // ── IBackupRepository: Accounts ───────────────────────────────────────

        public async Task<IEnumerable<EmailAccount>> GetAllAccountsAsync()
        {
            // Soft-deleted accounts (IsActive = 0) are left out. Ordering compares the stored
            // CreatedAt text, so the newest account comes first when all values use the same "o"
            // form.
            using var conn = OpenConnection();
            return await conn.QueryAsync<EmailAccount>(
                "SELECT * FROM Accounts WHERE IsActive = 1 ORDER BY CreatedAt DESC")
                .ConfigureAwait(false);
        }

        /// <summary>
        /// Unlike GetAllAccountsAsync, this does not filter on IsActive, so a soft-deleted account
        /// is still returned by its Id. It returns null when no row matches.
        /// </summary>
        public async Task<EmailAccount> GetAccountByIdAsync(string id)
        {
            using var conn = OpenConnection();
            return await conn.QueryFirstOrDefaultAsync<EmailAccount>(
                "SELECT * FROM Accounts WHERE Id = @Id", new { Id = id })
                .ConfigureAwait(false);
        }

        /// <summary>
        /// Upserts by Id. A probe query picks INSERT or UPDATE, and the return value is true when
        /// the chosen statement changed at least one row.
        /// </summary>
        public async Task<bool> SaveAccountAsync(EmailAccount account)
        {
            using var conn = OpenConnection();
            // Only Id is selected. The partly filled EmailAccount serves purely as a non-null
            // marker that the row exists. The probe and the write are separate statements outside
            // any transaction.
            var exists = await conn.QueryFirstOrDefaultAsync<EmailAccount>(
                "SELECT Id FROM Accounts WHERE Id = @Id", new { account.Id })
                .ConfigureAwait(false);

            // A null result means no row has this Id, so the full column set is inserted,
            // including CreatedAt.
            if (exists == null)
            {
                // Booleans are sent as 1/0 and dates as round-trip "o" strings to match the
                // INTEGER and TEXT columns. A null LastBackupAt stays NULL.
                return await conn.ExecuteAsync(@"
                        INSERT INTO Accounts
                            (Id, Email, ProviderId, ImapHost, Port, UseSsl,
                             StoragePath, IsActive, CreatedAt, LastBackupAt, TotalBacked)
                        VALUES
                            (@Id, @Email, @ProviderId, @ImapHost, @Port, @UseSsl,
                             @StoragePath, @IsActive, @CreatedAt, @LastBackupAt, @TotalBacked)",
                    new
                    {
                        account.Id,
                        account.Email,
                        account.ProviderId,
                        account.ImapHost,
                        account.Port,
                        UseSsl = account.UseSsl ? 1 : 0,
                        account.StoragePath,
                        IsActive = account.IsActive ? 1 : 0,
                        CreatedAt = account.CreatedAt.ToString("o"),
                        LastBackupAt = account.LastBackupAt?.ToString("o"),
                        account.TotalBacked
                    }).ConfigureAwait(false) > 0;
            }

            // CreatedAt is left out of the SET list, so the creation time written by the first
            // insert is kept whatever the caller passes.
            return await conn.ExecuteAsync(@"
                    UPDATE Accounts SET
                        Email        = @Email,
                        ProviderId   = @ProviderId,
                        ImapHost     = @ImapHost,
                        Port         = @Port,
                        UseSsl       = @UseSsl,
                        StoragePath  = @StoragePath,
                        IsActive     = @IsActive,
                        LastBackupAt = @LastBackupAt,
                        TotalBacked  = @TotalBacked
                    WHERE Id = @Id",
                new
                {
                    account.Id,
                    account.Email,
                    account.ProviderId,
                    account.ImapHost,
                    account.Port,
                    UseSsl = account.UseSsl ? 1 : 0,
                    account.StoragePath,
                    IsActive = account.IsActive ? 1 : 0,
                    LastBackupAt = account.LastBackupAt?.ToString("o"),
                    account.TotalBacked
                }).ConfigureAwait(false) > 0;
        }

        /// <summary>
        /// A soft delete: only IsActive is cleared. Folder, message, sync-state and job rows for
        /// the account stay in place. Returns false when no account has this Id.
        /// </summary>
        public async Task<bool> DeleteAccountAsync(string id)
        {
            using var conn = OpenConnection();
            return await conn.ExecuteAsync(
                "UPDATE Accounts SET IsActive = 0 WHERE Id = @Id", new { Id = id })
                .ConfigureAwait(false) > 0;
        }

        // ── IBackupRepository: Folders ────────────────────────────────────────

        public async Task<IEnumerable<FolderItem>> GetFoldersForAccountAsync(
            string accountId)
        {
            // The IsIncluded AS IsSelected alias lets Dapper fill FolderItem.IsSelected by name.
            // Id and AccountId are not selected.
            using var conn = OpenConnection();
            return await conn.QueryAsync<FolderItem>(@"
                    SELECT FullPath, DisplayName, EmailCount,
                           IsIncluded AS IsSelected, LastSyncedAt
                    FROM   Folders
                    WHERE  AccountId = @AccountId
                    ORDER  BY FullPath",
                new { AccountId = accountId })
                .ConfigureAwait(false);
        }

        /// <summary>
        /// The folder's row key is derived, not stored on FolderItem. It is the account id and the
        /// full path joined by an underscore, e.g. "acc1" and "INBOX/Work" give "acc1_INBOX/Work".
        /// </summary>
        public async Task<bool> SaveFolderAsync(string accountId, FolderItem folder)
        {
            using var conn = OpenConnection();
            // The same account and path always give the same Id, so saving a folder again hits the
            // primary key and the REPLACE branch.
            var id = $"{accountId}_{folder.FullPath}";
            // INSERT OR REPLACE deletes the conflicting row and inserts a new one. Columns not
            // listed here, such as LastSyncedAt, go back to their defaults (NULL for LastSyncedAt)
            // on every save.
            return await conn.ExecuteAsync(@"
                    INSERT OR REPLACE INTO Folders
                        (Id, AccountId, FullPath, DisplayName, EmailCount, IsIncluded)
                    VALUES
                        (@Id, @AccountId, @FullPath, @DisplayName, @EmailCount, @IsSelected)",
                new
                {
                    Id = id,
                    AccountId = accountId,
                    folder.FullPath,
                    folder.DisplayName,
                    folder.EmailCount,
                    folder.IsSelected
                }).ConfigureAwait(false) > 0;
        }

        // ── IBackupRepository: Sync state ─────────────────────────────────────

        public async Task<SyncState> GetSyncStateAsync(
            string accountId, string folderPath)
        {
            // Matches on AccountId and FolderPath only. ScopeKey and UidValidity come back as
            // ordinary columns for the caller to compare. Returns null when the folder has no
            // bookmark yet.
            using var conn = OpenConnection();
            return await conn.QueryFirstOrDefaultAsync<SyncState>(@"
                    SELECT * FROM SyncStates
                    WHERE AccountId = @AccountId AND FolderPath = @FolderPath",
                new { AccountId = accountId, FolderPath = folderPath })
                .ConfigureAwait(false);
        }

        public async Task<bool> UpdateSyncStateAsync(SyncState state)
        {
            using var conn = OpenConnection();
            return await conn.ExecuteAsync(@"
                    INSERT OR REPLACE INTO SyncStates
                        (Id, AccountId, FolderId, FolderPath,
                         LastUid, LastSyncAt, TotalSynced, Status, UidValidity, ScopeKey)
                    VALUES
                        (@Id, @AccountId, @FolderId, @FolderPath,
                         @LastUid, @LastSyncAt, @TotalSynced, @Status, @UidValidity, @ScopeKey)",
                state).ConfigureAwait(false) > 0;
        }

        /// <summary>
        /// The folderPath argument is compared with the FolderId column. InsertMessageAsync and
        /// BulkInsertMessagesAsync store whatever folder value the caller passes in that column.
        /// </summary>
        public async Task<IEnumerable<string>> GetMessagePathsByHashAsync(string accountId, string folderPath, string hash)
        {
            // Returns every stored file path for that content hash in the given account and
            // folder, or an empty sequence when there is none.
            using var conn = OpenConnection();
            return await conn.QueryAsync<string>(
                "SELECT FilePath FROM Messages WHERE AccountId = @accountId AND FolderId = @folderPath AND FileHash = @hash",
                new { accountId, folderPath, hash }).ConfigureAwait(false);
        }

        /// <summary>
        /// Maps each cached message file to its FolderId so that callers can look up a file's
        /// folder without querying per file.
        /// </summary>
        public async Task<Dictionary<string, string>> GetMessageFileFolderIndexAsync(string accountId)
        {
            using var conn = OpenConnection();
            // Only FilePath and FolderId are selected. Dapper maps them onto MessageRecord by name
            // and leaves its other properties at their defaults.
            var rows = await conn.QueryAsync<MessageRecord>(
                "SELECT FilePath, FolderId FROM Messages WHERE AccountId = @accountId",
                new { accountId }).ConfigureAwait(false);

            // Keys compare without regard to case, so paths differing only in letter case share
            // one entry.
            var map = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (var row in rows)
            {
                // Rows without a path cannot form a key and are skipped.
                if (string.IsNullOrWhiteSpace(row.FilePath))
                    continue;

                // GetFullPath turns relative stored paths into absolute ones against the current
                // directory. When two rows resolve to the same path, the later row's FolderId
                // wins.
                map[Path.GetFullPath(row.FilePath)] = row.FolderId;
            }

            return map;
        }

        // ── IBackupRepository: Messages ───────────────────────────────────────

        /// <summary>
        /// Returns true if a message with the given content hash already exists
        /// in the Messages table, regardless of account or folder.
        /// </summary>
        public async Task<bool> MessageExistsByHashAsync(string fileHash)
        {
            // COUNT(1) returns 0 rather than no row when nothing matches, so the scalar always
            // converts to an int.
            using var conn = OpenConnection();
            var count = await conn.ExecuteScalarAsync<int>(
                "SELECT COUNT(1) FROM Messages WHERE FileHash = @FileHash",
                new { FileHash = fileHash }).ConfigureAwait(false);
            return count > 0;
        }

        /// <summary>
        /// Returns the subset of the supplied Message-ID header values that already
        /// exist in the Messages table (across all accounts and folders).
        /// Blank Message-IDs are ignored.
        /// </summary>
        public async Task<HashSet<string>> GetExistingMessageIdsAsync(
            IEnumerable<string> messageIds)
        {
            // The set ignores case in later Contains checks. The SQL IN comparison below uses
            // SQLite's default binary text comparison, so a stored ID is returned only when it
            // matches a requested value exactly.
            var result = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // A null or all-blank input gives an empty set without opening a connection.
            if (messageIds == null) return result;

            // Materialise the Message-IDs and split into chunks of 200 so that we
            // never build an IN clause with more than 200 parameters (well within
            // SQLite's SQLITE_MAX_VARIABLE_NUMBER limit).
            var list = messageIds.Where(id => !string.IsNullOrWhiteSpace(id)).ToList();
            // Blank IDs have been removed, so an input of only blanks also ends here.
            if (list.Count == 0) return result;

            // One connection serves all the chunks of this call.
            using var conn = OpenConnection();
            // Example: 450 IDs give chunks of 200 (offset 0), 200 (offset 200) and 50 (offset
            // 400), the last sized by Math.Min(200, 450 - 400).
            for (int offset = 0; offset < list.Count; offset += 200)
            {
                var chunk = list.GetRange(offset,
                    Math.Min(200, list.Count - offset));

                // Dapper expands "IN @Ids" into one parameter per list element, so each query
                // carries at most 200 parameters.
                var rows = await conn.QueryAsync<string>(
                    @"SELECT MessageId FROM Messages WHERE MessageId IN @Ids",
                    new { Ids = chunk }).ConfigureAwait(false);

                // Rows from all chunks are gathered into the one set, so an ID found in more than
                // one message is reported once.
                foreach (var row in rows)
                    if (!string.IsNullOrWhiteSpace(row))
                        result.Add(row);
            }
            return result;
        }

        /// <summary>
        /// Stateless dedup probe — returns true if the given Message-ID already
        /// appears in the Messages table, regardless of account or folder.
        ///
        /// The query uses the indexed MessageId column. Each call opens, uses and
        /// disposes its own connection to minimise SQLite file-lock contention
        /// between concurrent operations.
        /// </summary>
        public async Task<bool> MessageExistsByMessageIdAsync(string messageId)
        {
            using var conn = OpenConnection();
            // Compares with SQL "=", so a null messageId matches no row and the method returns
            // false.
            var count = await conn.ExecuteScalarAsync<int>(
                "SELECT COUNT(1) FROM Messages WHERE MessageId = @MessageId",
                new { MessageId = messageId }).ConfigureAwait(false);
            return count > 0;
        }

        /// <summary>
        /// Adds one message row with a freshly generated GUID as its key. The return value tells
        /// whether SQLite actually wrote the row.
        /// </summary>
        public async Task<bool> InsertMessageAsync(
            string accountId, string folderId, uint uid, string messageId,
            string subject, string fromAddress, DateTime dateSent,
            string filePath, string fileHash, long sizeBytes)
        {
            // Dates are stored as round-trip "o" text, which GetMessagesByAccountAsync later
            // parses.
            using var conn = OpenConnection();
            // Because the Id is a new GUID, the primary key does not conflict. OR IGNORE then
            // skips the row for other constraint failures, such as a null accountId breaking NOT
            // NULL, and ExecuteAsync returns 0, so the method returns false.
            return await conn.ExecuteAsync(@"
                    INSERT OR IGNORE INTO Messages
                        (Id, AccountId, FolderId, UID, MessageId,
                         Subject, FromAddress, DateSent, FilePath, FileHash, SizeBytes)
                    VALUES
                        (@Id, @AccountId, @FolderId, @UID, @MessageId,
                         @Subject, @FromAddress, @DateSent, @FilePath, @FileHash, @SizeBytes)",
                new
                {
                    Id = Guid.NewGuid().ToString(),
                    AccountId = accountId,
                    FolderId = folderId,
                    UID = uid,
                    MessageId = messageId,
                    Subject = subject,
                    FromAddress = fromAddress,
                    DateSent = dateSent.ToString("o"),
                    FilePath = filePath,
                    FileHash = fileHash,
                    SizeBytes = sizeBytes
                }).ConfigureAwait(false) > 0;
        }

        /// <summary>
        /// Writes a batch of message rows in one transaction. A null or empty list returns before
        /// any connection is opened.
        /// </summary>
        public async Task BulkInsertMessagesAsync(IReadOnlyList<MessageRecord> records)
        {
            if (records == null || records.Count == 0) return;
            // The connection and transaction are disposed in reverse order when the method exits.
            // If an exception occurs before Commit, disposing the uncommitted transaction rolls
            // back every delete and insert in the batch.
            using var conn = OpenConnection();
            // Both statements in the loop pass this transaction explicitly. Dapper commands on a
            // connection with an open transaction must be enlisted in it.
            using var tx = conn.BeginTransaction();

            // Each record is written as delete-then-insert. For example, caching the same file
            // path in the same folder twice leaves a single row holding the second record's
            // values, under a new Id.
            foreach (var r in records)
            {
                // FilePath is the unique key for cached messages. Same Message-ID
                // can legitimately exist in different folders and must remain physically separate.
                await conn.ExecuteAsync(
                    "DELETE FROM Messages WHERE AccountId = @AccountId AND FolderId = @FolderId AND FilePath = @FilePath",
                    new { r.AccountId, r.FolderId, r.FilePath },
                    transaction: tx).ConfigureAwait(false);

                // The new GUID avoids key conflicts, so OR IGNORE only drops a record that breaks
                // another constraint, and the loop goes on to the next record.
                await conn.ExecuteAsync(@"
                        INSERT OR IGNORE INTO Messages
                            (Id, AccountId, FolderId, UID, MessageId,
                             Subject, FromAddress, DateSent, FilePath, FileHash, SizeBytes)
                        VALUES
                            (@Id, @AccountId, @FolderId, @UID, @MessageId,
                             @Subject, @FromAddress, @DateSent, @FilePath, @FileHash, @SizeBytes)",
                    new
                    {
                        Id = Guid.NewGuid().ToString(),
                        r.AccountId,
                        r.FolderId,
                        UID = r.Uid,
                        r.MessageId,
                        r.Subject,
                        r.FromAddress,
                        DateSent = r.DateSent.ToString("o"),
                        r.FilePath,
                        r.FileHash,
                        r.SizeBytes
                    },
                    transaction: tx).ConfigureAwait(false);
            }

            // Nothing from the batch is stored until this commit succeeds.
            tx.Commit();
        }

        /// <summary>
        /// Counts every message row for the account, whatever its folder.
        /// </summary>
        public async Task<int> GetMessageCountAsync(string accountId)
        {
            using var conn = OpenConnection();
            return await conn.ExecuteScalarAsync<int>(
                "SELECT COUNT(1) FROM Messages WHERE AccountId = @AccountId",
                new { AccountId = accountId }).ConfigureAwait(false);
        }

        /// <summary>
        /// Loads every message row for the account into memory in one query.
        /// </summary>
        public async Task<List<MessageRecord>> GetMessagesByAccountAsync(string accountId)
        {
            using var conn = OpenConnection();
            // Rows are read as dynamic and mapped by hand so that the INTEGER and
            // TEXT columns convert explicitly to the record's property types.
            var rows = await conn.QueryAsync(@"
                    SELECT AccountId, FolderId, UID, MessageId, Subject, FromAddress,
                           DateSent, FilePath, FileHash, SizeBytes
                    FROM Messages
                    WHERE AccountId = @AccountId",
                new { AccountId = accountId }).ConfigureAwait(false);

            // One MessageRecord per row, in the order SQLite returns them; no ORDER BY is given.
            var messages = new List<MessageRecord>();
            foreach (var row in rows)
            {
                // SQLite returns INTEGER columns as 64-bit values, so UID and SizeBytes go through
                // Convert rather than a direct cast. DateSent is parsed back from the "o" text
                // written on insert.
                messages.Add(new MessageRecord
                {
                    AccountId = (string)row.AccountId,
                    FolderId = (string)row.FolderId,
                    Uid = Convert.ToUInt32(row.UID),
                    MessageId = (string)row.MessageId,
                    Subject = (string)row.Subject,
                    FromAddress = (string)row.FromAddress,
                    DateSent = DateTime.Parse((string)row.DateSent),
                    FilePath = (string)row.FilePath,
                    FileHash = (string)row.FileHash,
                    SizeBytes = Convert.ToInt64(row.SizeBytes)
                });
            }
            return messages;
        }

        // ── IJobRepository ────────────────────────────────────────────────────

        public async Task<bool> InsertJobAsync(BackupJob job)
        {
            // Inserts a new job row. The enums are stored as integers and the dates as "o" text. A
            // duplicate Id breaks the primary key, and the plain INSERT throws.
            using var conn = OpenConnection();
            return await conn.ExecuteAsync(@"
                    INSERT INTO BackupJobs
                        (Id, AccountId, AccountEmail, Status, StartedAt,
                         CompletedAt, EmailsProcessed, EmailsSkipped,
                         ErrorCount, SaveFormat, DestinationPath, ErrorSummary,
                         SessionType, DestinationEmail)
                    VALUES
                        (@Id, @AccountId, @AccountEmail, @Status, @StartedAt,
                         @CompletedAt, @EmailsProcessed, @EmailsSkipped,
                         @ErrorCount, @SaveFormat, @DestinationPath, @ErrorSummary,
                         @SessionType, @DestinationEmail)",
                new
                {
                    job.Id,
                    job.AccountId,
                    job.AccountEmail,
                    Status = (int)job.Status,
                    StartedAt = job.StartedAt.ToString("o"),
                    CompletedAt = job.CompletedAt?.ToString("o"),
                    job.EmailsProcessed,
                    job.EmailsSkipped,
                    job.ErrorCount,
                    SaveFormat = (int)job.SaveFormat,
                    job.DestinationPath,
                    job.ErrorSummary,
                    job.SessionType,
                    job.DestinationEmail
                }).ConfigureAwait(false) > 0;
        }

        /// <summary>
        /// Updates only the fields that change while a job runs or finishes. Account, start time,
        /// format, destination and session type keep the values set by InsertJobAsync. Returns
        /// false when no job has the given Id.
        /// </summary>
        public async Task<bool> UpdateJobAsync(BackupJob job)
        {
            using var conn = OpenConnection();
            return await conn.ExecuteAsync(@"
                    UPDATE BackupJobs SET
                        Status          = @Status,
                        CompletedAt     = @CompletedAt,
                        EmailsProcessed = @EmailsProcessed,
                        EmailsSkipped   = @EmailsSkipped,
                        ErrorCount      = @ErrorCount,
                        ErrorSummary    = @ErrorSummary
                    WHERE Id = @Id",
                new
                {
                    Status = (int)job.Status,
                    CompletedAt = job.CompletedAt?.ToString("o"),
                    job.EmailsProcessed,
                    job.EmailsSkipped,
                    job.ErrorCount,
                    job.ErrorSummary,
                    job.Id
                }).ConfigureAwait(false) > 0;
        }

        /// <summary>
        /// The count caps the result through LIMIT, default 50. Ordering compares the stored
        /// StartedAt text, which follows time order for round-trip "o" strings of the same kind.
        /// </summary>
        public async Task<IEnumerable<BackupJob>> GetRecentJobsAsync(int count = 50)
        {
            using var conn = OpenConnection();
            // A dynamic query is used so the INTEGER and TEXT columns can be converted by hand
            // into the enum, int and DateTime properties below.
            var rows = await conn.QueryAsync(@"
                    SELECT Id, AccountId, AccountEmail,
                           Status, StartedAt, CompletedAt,
                           EmailsProcessed, EmailsSkipped,
                           ErrorCount, SaveFormat, DestinationPath, ErrorSummary,
                           SessionType, DestinationEmail
                    FROM   BackupJobs
                    ORDER  BY StartedAt DESC
                    LIMIT  @Count",
                new { Count = count }).ConfigureAwait(false);

            // Each row becomes one BackupJob, keeping the newest-first order.
            var jobs = new List<BackupJob>();
            foreach (var row in rows)
            {
                // Status and SaveFormat go from the stored integer back to their enums. A NULL
                // CompletedAt stays null, and a NULL SessionType reads as "Backup".
                jobs.Add(new BackupJob
                {
                    Id = row.Id,
                    AccountId = row.AccountId,
                    AccountEmail = row.AccountEmail,
                    Status = (BackupStatus)(int)row.Status,
                    StartedAt = DateTime.Parse((string)row.StartedAt),
                    CompletedAt = row.CompletedAt != null
                        ? DateTime.Parse((string)row.CompletedAt) : null,
                    EmailsProcessed = (int)row.EmailsProcessed,
                    EmailsSkipped = (int)row.EmailsSkipped,
                    ErrorCount = (int)row.ErrorCount,
                    SaveFormat = (ExportFormat)(int)row.SaveFormat,
                    DestinationPath = row.DestinationPath,
                    ErrorSummary = row.ErrorSummary,
                    SessionType = row.SessionType ?? "Backup",
                    DestinationEmail = row.DestinationEmail
                });
            }
            return jobs;
        }

        /// <summary>
        /// Counts all job rows of every status and session type.
        /// </summary>
        public async Task<int> GetTotalJobCountAsync()
        {
            using var conn = OpenConnection();
            return await conn.ExecuteScalarAsync<int>(
                "SELECT COUNT(1) FROM BackupJobs")
                .ConfigureAwait(false);
        }

        /// <summary>
        /// Compares with the integer value of BackupStatus.Completed, matching how InsertJobAsync
        /// and UpdateJobAsync store Status.
        /// </summary>
        public async Task<int> GetSuccessfulJobCountAsync()
        {
            using var conn = OpenConnection();
            return await conn.ExecuteScalarAsync<int>(
                "SELECT COUNT(1) FROM BackupJobs WHERE Status = @Status",
                new { Status = (int)BackupStatus.Completed })
                .ConfigureAwait(false);
        }

        /// <summary>
        /// Same integer comparison as GetSuccessfulJobCountAsync, using the Failed value.
        /// </summary>
        public async Task<int> GetFailedJobCountAsync()
        {
            using var conn = OpenConnection();
            return await conn.ExecuteScalarAsync<int>(
                "SELECT COUNT(1) FROM BackupJobs WHERE Status = @Status",
                new { Status = (int)BackupStatus.Failed })
                .ConfigureAwait(false);
        }

        /// <summary>
        /// Sums EmailsProcessed over completed jobs only. COALESCE turns the NULL that SUM gives
        /// for no matching rows into 0, so the scalar converts to an int.
        /// </summary>
        public async Task<int> GetTotalEmailsBackedUpAsync()
        {
            using var conn = OpenConnection();
            return await conn.ExecuteScalarAsync<int>(
                "SELECT COALESCE(SUM(EmailsProcessed), 0) FROM BackupJobs WHERE Status = @Status",
                new { Status = (int)BackupStatus.Completed })
                .ConfigureAwait(false);
        }

        // ── Helpers ───────────────────────────────────────────────────────────

        /// <summary>
        /// Opens a new pooled connection with per-connection busy timeout and sync settings.
        /// </summary>
        private IDbConnection OpenConnection()
        {
            // The caller owns the returned connection and must dispose it. Every caller here does
            // so with a using declaration, which returns it to the pool.
            var conn = new System.Data.SQLite.SQLiteConnection(_connectionString);
            // With Pooling=True, Open may reuse a pooled physical connection, so per-connection
            // settings are applied again right after opening.
            conn.Open();
            
            // Apply per-connection pragmas
            using (var configCmd = conn.CreateCommand())
            {
                // busy_timeout makes a locked database wait up to 5000 ms before reporting busy.
                // synchronous = FULL repeats the durability setting that InitialiseSchema made on
                // its own connection.
                configCmd.CommandText = "PRAGMA busy_timeout = 5000; PRAGMA synchronous = FULL;";
                configCmd.ExecuteNonQuery();
            }
            
            // The object is returned as IDbConnection, which is the type Dapper's extension
            // methods work on.
            return conn;
        }

        /// <summary>
        /// Builds a map of full file path → trimmed subject from the Messages table.
        /// This avoids expensive file I/O when syncing manifests, since the Subject is already stored in SQLite.
        /// Results are paged to avoid loading all messages into memory at once.
        /// </summary>
        public async Task<Dictionary<string, string>> GetMessageFileSubjectIndexAsync(
            string accountId, int pageSize = 2000)
        {
            // Keys ignore case, matching the folder index built by GetMessageFileFolderIndexAsync.
            var index = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            // A blank account id returns an empty map without querying.
            if (string.IsNullOrWhiteSpace(accountId))
                return index;

            // Pages are read with LIMIT/OFFSET over rows ordered by FilePath. The fixed order
            // keeps pages from overlapping or skipping rows while the table is unchanged.
            int offset = 0;
            while (true)
            {
                // Each page opens and disposes its own connection, so none is held across the
                // whole loop.
                using var conn = OpenConnection();
                var batch = await conn.QueryAsync(@"
                        SELECT FilePath, Subject
                        FROM Messages
                        WHERE AccountId = @AccountId
                        ORDER BY FilePath
                        LIMIT @Limit OFFSET @Offset",
                    new { AccountId = accountId, Limit = pageSize, Offset = offset })
                    .ConfigureAwait(false);

                // Counts every row returned, including those skipped for a blank path, so that the
                // page-size test below sees the true page length.
                int resultCount = 0;
                foreach (var row in batch)
                {
                    resultCount++;
                    string filePath = (string)row.FilePath;
                    if (!string.IsNullOrWhiteSpace(filePath))
                    {
                        string subject = (string)row.Subject;
                        // Blank subjects are stored as null and others are trimmed. A later row
                        // that resolves to the same full path overwrites the earlier entry.
                        index[Path.GetFullPath(filePath)] = !string.IsNullOrWhiteSpace(subject) ? subject.Trim() : null;
                    }
                }

                // A short page means the table is exhausted. Example: 4500 rows with pageSize 2000
                // give pages of 2000, 2000 and 500, and the loop stops after the 500. With exactly
                // 4000 rows, a third query returns 0 rows and ends it.
                if (resultCount < pageSize)
                    break;

                // The offset grows by one page each time, so page n starts at row n × pageSize.
                offset += pageSize;
            }
            return index;
        }

        public void Dispose()
        {
            // Repeated calls do nothing after the first. Pooled physical connections stay open
            // until ClearConnectionPoolsOnExit runs.
            if (_disposed) return;
            _disposed = true;
            // No singleton connection to close — each operation opens its own
            // connection through the using declarations above.
        }

        /// <summary>
        /// Call this when the application exits to clear all connection pools
        /// and ensure clean shutdown of database service.
        /// </summary>
        public static void ClearConnectionPoolsOnExit()
        {
            // Static and process-wide: it clears the pools of every SQLiteConnection in the
            // process, not only those opened through this class.
            System.Data.SQLite.SQLiteConnection.ClearAllPools();
        }
    }
}
