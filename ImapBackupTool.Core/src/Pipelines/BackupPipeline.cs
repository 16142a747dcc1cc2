/*
 * Runs one backup pass over an IMAP account. Under an account-wide storage lock, it connects,
 * picks the configured folders and walks each folder's UIDs in ascending order, downloading,
 * storing and indexing every message past the folder's checkpoint. After each message the folder's
 * sync state is saved, so an interrupted run resumes from the checkpoint. The free-edition
 * per-folder cap comes from the shared limiter, which is also handed to the message processor;
 * this class gives a slot back when indexing fails. Progress goes through a tracker whose done
 * count comes from the limiter in the free edition and from a local counter otherwise.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using ImapBackupTool.Common.Contracts;
using ImapBackupTool.Common.Helpers;
using ImapBackupTool.Common.Models;
using ImapBackupTool.Core.Backup;
using ImapBackupTool.Core.Licensing;
using ImapBackupTool.Core.Services;

namespace ImapBackupTool.Core.Pipelines
{
    /// <summary>
    /// Connects, enumerates folders, checkpoints by UID, and durably records each
    /// message before advancing. It does not request deletion or any other
    /// destructive IMAP mutation.
    /// </summary>
    public sealed class BackupPipeline : IBackupPipeline
    {
        private readonly IBackupRepository _repository;
        private readonly IBackupStorage _storage;
        private readonly Func<IBackupMailClient> _createClient;
        private readonly BackupOptions _options;
        private readonly string _jobId;
        private readonly CommercialModePolicy _policy;
        private readonly FreeTierEmailLimiter _limiter;
        private readonly BackupMessageProcessor _messages;
        private readonly BackupProgressTracker _progress = new BackupProgressTracker();
        /// <summary>
        /// This is a one-shot guard: counters and the limit flag are never reset, so a second
        /// RunAsync on the same instance is refused.
        /// </summary>
        private bool _started;
        private bool _limitReached;
        /// <summary>
        /// _total is the expected message count over the selected folders, capped per folder in the
        /// free edition. _done counts every UID passed, including those skipped below a checkpoint.
        /// </summary>
        private int _total;
        private int _done;
        private long _bytes;

        public int EmailsProcessed { get; private set; }
        public int EmailsSkipped { get; private set; }
        public int ErrorCount { get; private set; }

        public BackupPipeline(
            IBackupRepository repository,
            IBackupStorage storage,
            Func<IBackupMailClient> createClient,
            BackupOptions options,
            string jobId,
            CommercialModePolicy policy,
            FreeTierEmailLimiter limiter)
        {
            _repository = repository ?? throw new ArgumentNullException(nameof(repository));
            _storage = storage ?? throw new ArgumentNullException(nameof(storage));
            _createClient = createClient ?? throw new ArgumentNullException(nameof(createClient));
            _options = options ?? throw new ArgumentNullException(nameof(options));
            _jobId = jobId ?? throw new ArgumentNullException(nameof(jobId));
            _policy = policy ?? throw new ArgumentNullException(nameof(policy));
            _limiter = limiter ?? throw new ArgumentNullException(nameof(limiter));
            _messages = new BackupMessageProcessor(storage, new BackupDuplicateChecker(repository, storage), options, limiter);
        }

        public async Task RunAsync(IProgress<BackupProgressInfo> progress, CancellationToken token)
        {
            if (_started) throw new InvalidOperationException("Create a new pipeline for each backup run.");
            _started = true;
            token.ThrowIfCancellationRequested();
            _progress.Start();
            Report(progress, "Connecting to IMAP server...");

            // The account lock covers the whole run and is released after the client is disposed,
            // because nested using blocks unwind in reverse order.
            using (_storage.AcquireAccountBackupLock(_options.AccountId))
            using (var client = _createClient())
            {
                await client.ConnectAsync(token).ConfigureAwait(false);
                Report(progress, "Fetching folder list...");
                IReadOnlyList<FolderItem> discovered = await client.GetFoldersAsync(token).ConfigureAwait(false);
                var folders = SelectFolders(discovered);
                // In the free edition, folders holding 250 and 4 messages give a total of 10 + 4 =
                // 14; a commercial run counts 254.
                foreach (var folder in folders)
                    _total += _policy.IsFreeEdition ? Math.Min(folder.EmailCount, CommercialModePolicy.FreeEmailsPerFolder)
                                                   : folder.EmailCount;

                for (int i = 0; i < folders.Count; i++)
                {
                    token.ThrowIfCancellationRequested();
                    await ProcessFolderAsync(client, folders[i], i, progress, token).ConfigureAwait(false);
                }
            }

            // Reaching the free cap takes precedence, so errors from the same run are not named in
            // the final message.
            var message = _limitReached
                ? "Free version limit reached (" + CommercialModePolicy.FreeEmailsPerFolder + " emails per folder)."
                : ErrorCount == 0 ? "Backup completed successfully."
                : "Backup incomplete: " + ErrorCount + " message(s) failed. Run again to retry.";
            Report(progress, message, 100);
        }

        private async Task ProcessFolderAsync(IBackupMailClient client, FolderItem folder, int folderIndex,
            IProgress<BackupProgressInfo> progress, CancellationToken token)
        {
            Report(progress, "Scanning folder: " + folder.DisplayName + "...");
            // A folder with no saved state starts from a fresh SyncState for this account and
            // path.
            var state = await _repository.GetSyncStateAsync(_options.AccountId, folder.FullPath).ConfigureAwait(false)
                ?? new SyncState { AccountId = _options.AccountId, FolderPath = folder.FullPath };
            var snapshot = await client.OpenFolderAsync(folder.FullPath, token).ConfigureAwait(false);
            try
            {
                string scopeKey = GetScopeKey();
                // The saved checkpoint is reused only when incremental sync is on, the scope hash
                // matches and the server's UIDVALIDITY is unchanged. Otherwise it resets to 0 and
                // every UID in the folder is eligible again.
                uint checkpoint = _options.IncrementalSync && state.ScopeKey == scopeKey && state.UidValidity == snapshot.UidValidity
                    ? state.LastUid : 0;
                state.UidValidity = snapshot.UidValidity;
                state.ScopeKey = scopeKey;
                state.LastUid = checkpoint;
                var uids = new List<uint>(snapshot.Uids);
                // Ascending order lets LastUid move forward monotonically and makes the uid <=
                // checkpoint skip valid.
                uids.Sort();

                // RequireSaved turns a false result into an exception, aborting the run before any
                // message is handled.
                RequireSaved(await _repository.SaveFolderAsync(_options.AccountId, folder).ConfigureAwait(false), "folder");
                bool blocked = false;
                bool folderLimitReached = false;
                for (int index = 0; index < uids.Count; index++)
                {
                    token.ThrowIfCancellationRequested();
                    uint uid = uids[index];
                    // UIDs at or below the checkpoint still add to _done, so local progress covers
                    // the whole folder.
                    if (uid <= checkpoint) { _done++; continue; }
                    // This check runs before downloading, so a capped folder costs no further
                    // fetches.
                    if (_limiter.IsLimitReached(folder.FullPath)) { folderLimitReached = true; _limitReached = true; break; }
                    MessageBackupResult result = null;
                    try
                    {
                        var email = await client.DownloadAsync(folder.FullPath, uid, snapshot.UidValidity, token).ConfigureAwait(false);
                        result = await _messages.ProcessAsync(folder.FullPath, uid, snapshot.UidValidity, email, token).ConfigureAwait(false);
                    }
                    catch (OperationCanceledException)
                    {
                        throw;
                    }
                    catch (Exception ex)
                    {
                        // Once set, blocked stays true for the rest of the folder. LastUid
                        // therefore stops at the UID before the first failure, even though later
                        // messages are still saved, and the next run revisits them.
                        blocked = true;
                        ErrorCount++;
                        _storage.RecordFailedUid(_jobId, uid, folder.FullPath + ": " + ex.Message);
                        AppLogger.Warning($"Backup {_jobId}: failed UID {uid} in {folder.FullPath}.", ex);
                        // A timeout/connection fault can leave the session unusable, so the
                        // run stops then; otherwise it goes on with the next message and only
                        // the failures need a retry.
                        if (!client.IsConnected) throw;
                    }

                    if (result?.Status == MessageBackupStatus.Saved)
                    {
                        // If indexing fails after the processor took a free-edition slot, the slot
                        // is returned before rethrowing, so the folder's count reflects only
                        // indexed messages.
                        try
                        {
                            await _repository.BulkInsertMessagesAsync(new[] { result.Record }).ConfigureAwait(false);
                        }
                        catch
                        {
                            _limiter.ReleaseSlot(folder.FullPath); throw;
                        }
                        EmailsProcessed++;
                        _bytes += result.Record.SizeBytes;
                        state.TotalSynced++;
                    }
                    else if (result?.Status == MessageBackupStatus.Skipped) EmailsSkipped++;
                    else if (result?.Status == MessageBackupStatus.LimitReached) { folderLimitReached = true; _limitReached = true; }

                    // A failed UID is checkpointed as incomplete; the matching run
                    // retries it rather than advancing past it and creating a gap.
                    if (!blocked) state.LastUid = uid;
                    state.LastSyncAt = DateTime.UtcNow;
                    state.Status = blocked ? "Incomplete" : "Running";
                    // The checkpoint is persisted after every UID; a failed save aborts the run
                    // rather than carrying on with state that was not written.
                    RequireSaved(await _repository.UpdateSyncStateAsync(state).ConfigureAwait(false), "checkpoint");

                    _done++;
                    // Reports on the first index, every 25th and the last; with 60 new UIDs it
                    // reports at indexes 0, 25, 50 and 59.
                    if (index == 0 || index % 25 == 0 || index == uids.Count - 1)
                        Report(progress, "Backing up " + folder.DisplayName + "...", null, folderIndex, index + 1, uids.Count, folder.FullPath);
                    // The break comes only after the checkpoint for this UID has been saved.
                    if (folderLimitReached) break;
                }
                // A folder counts as Completed only when no UID failed and the cap was not hit.
                state.Status = blocked || folderLimitReached ? "Incomplete" : "Completed";
                RequireSaved(await _repository.UpdateSyncStateAsync(state).ConfigureAwait(false), "checkpoint");
            }
            finally
            {
                // The folder is closed with CancellationToken.None so that a cancelled run still
                // closes it. A close failure is only logged, so it does not replace an exception
                // already in flight.
                try { await client.CloseFolderAsync(CancellationToken.None).ConfigureAwait(false); }
                catch (Exception ex) { AppLogger.Warning("Could not close backup folder.", ex); }
            }
        }

        /// <summary>
        /// Hashes the storage identity, host, port, account address and date range (day precision,
        /// ISO round-trip format, invariant culture). Changing any of these, such as moving
        /// DateFrom, makes stored checkpoints mismatch and forces a full folder rescan.
        /// </summary>
        private string GetScopeKey()
        {
            string range = _options.UseDateRange
                ? (_options.DateFrom?.Date.ToString("O", System.Globalization.CultureInfo.InvariantCulture) + "|" +
                   _options.DateTo?.Date.ToString("O", System.Globalization.CultureInfo.InvariantCulture))
                : "all-dates";
            return ContentHash.Compute(System.Text.Encoding.UTF8.GetBytes(string.Join("|",
                _storage.BackupIdentity, _options.ImapHost, _options.Port, _options.Email, range)));
        }

        /// <summary>
        /// With no selection every discovered folder is used. Otherwise only exact, case-sensitive
        /// path matches are kept, in server order, and selected paths the server does not list are
        /// ignored.
        /// </summary>
        private List<FolderItem> SelectFolders(IReadOnlyList<FolderItem> folders)
        {
            var selected = _options.SelectedFolders;
            var allowed = selected == null || selected.Count == 0 ? null : new HashSet<string>(selected, StringComparer.Ordinal);
            var result = new List<FolderItem>();
            foreach (var folder in folders)
                if (allowed == null || allowed.Contains(folder.FullPath)) result.Add(folder);
            return result;
        }

        private static void RequireSaved(bool saved, string item)
        {
            if (!saved) throw new InvalidOperationException("Could not persist the backup " + item + ".");
        }

        private void Report(IProgress<BackupProgressInfo> progress, string message,
            int? percent = null, int folderIndex = -1, int folderDone = 0, int folderTotal = 0, string folder = "")
        {
            // In the free edition, progress shows the limiter's slot count across folders instead
            // of _done, so UIDs skipped below a checkpoint are not counted.
            int reportedDone = _policy.IsFreeEdition ? _limiter.ProcessedCount : _done;
            _progress.Report(progress, message, reportedDone, _total, _bytes, _limitReached, percent, folderIndex, folderDone, folderTotal, folder);
        }
    }
}
