/*
 * Turns one downloaded message into a backup outcome. ProcessAsync runs its checks in a fixed
 * order: date range, then the duplicate lookup by content hash, then a free-tier slot. Only after
 * these does it write the file, optionally re-verify it, and build the MessageRecord for the
 * caller to persist. A slot taken from the limiter is handed back whenever the save does not
 * complete, so failed or cancelled writes do not use up the allowance.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using ImapBackupTool.Common.Contracts;
using ImapBackupTool.Common.Helpers;
using ImapBackupTool.Common.Models;
using ImapBackupTool.Core.Licensing;

namespace ImapBackupTool.Core.Backup
{
    /// <summary>
    /// Record is set only for Saved and stays null for Skipped and LimitReached.
    /// </summary>
    public sealed class MessageBackupResult
    {
        public MessageBackupStatus Status { get; }
        public MessageRecord Record { get; }
        public MessageBackupResult(MessageBackupStatus status, MessageRecord record = null)
        {
            Status = status;
            Record = record;
        }
    }

    public sealed class BackupMessageProcessor
    {
        private readonly IBackupStorage _storage;
        private readonly BackupDuplicateChecker _duplicates;
        private readonly BackupOptions _options;
        private readonly FreeTierEmailLimiter _limiter;
        public BackupMessageProcessor(IBackupStorage storage, BackupDuplicateChecker duplicates, BackupOptions options, FreeTierEmailLimiter limiter)
        {
            _storage = storage ?? throw new ArgumentNullException(nameof(storage));
            _duplicates = duplicates ?? throw new ArgumentNullException(nameof(duplicates));
            _options = options ?? throw new ArgumentNullException(nameof(options));
            _limiter = limiter ?? throw new ArgumentNullException(nameof(limiter));
        }

        public async Task<MessageBackupResult> ProcessAsync(string folder, uint uid, uint generation, DownloadedEmail email, CancellationToken token)
        {
            token.ThrowIfCancellationRequested();
            if (email == null || email.EmlBytes == null)
                throw new InvalidOperationException("The server returned no message content.");
            if (IsOutsideDateRange(email.DateSent))
                return new MessageBackupResult(MessageBackupStatus.Skipped);
            var hash = ContentHash.Compute(email.EmlBytes);
            if (_options.SkipDuplicates && await _duplicates.ExistsAsync(_options.AccountId, folder, hash, token).ConfigureAwait(false))
                return new MessageBackupResult(MessageBackupStatus.Skipped);
            // The slot is taken only after both skip checks, so skipped messages never count
            // against the limit.
            if (!_limiter.TryAcquireSlot(folder))
                return new MessageBackupResult(MessageBackupStatus.LimitReached);
            var saved = false;
            try
            {
                // A message without a parsed sent date (MinValue) is filed under the current UTC
                // time, and the record stores that substituted date.
                var date = email.DateSent == DateTime.MinValue ? DateTime.UtcNow : email.DateSent;
                // The storage folder carries the generation, so INBOX with generation 5 becomes
                // INBOX/uidvalidity-5 and reused UIDs from a new generation do not land beside
                // older files.
                var result = await _storage.SaveEmlAsync(_options.AccountId, folder + "/uidvalidity-" + generation, uid, date, email.EmlBytes, token).ConfigureAwait(false);
                if (result.IsFailure)
                    throw new InvalidOperationException(result.ErrorMessage);
                if (_options.VerifyIntegrity && !await _storage.VerifyIntegrityAsync(result.Value.FilePath, result.Value.Sha256Hash, token).ConfigureAwait(false))
                    throw new InvalidOperationException("SHA-256 integrity verification failed after save.");
                saved = true;
                return new MessageBackupResult(MessageBackupStatus.Saved, new MessageRecord
                { AccountId = _options.AccountId, FolderId = folder, Uid = uid, MessageId = email.MessageId ?? "", Subject = email.Subject ?? "", FromAddress = email.FromAddress ?? "", DateSent = date, FilePath = result.Value.FilePath, FileHash = result.Value.Sha256Hash, SizeBytes = email.EmlBytes.Length });
            }
            finally { if (!saved) _limiter.ReleaseSlot(folder); }
        }
        /// <summary>
        /// Undated messages, and all messages when the range is off, are never skipped. Bounds
        /// compare calendar dates only and are inclusive: with DateTo on the 10th, a message sent
        /// at 23:59 that day is kept.
        /// </summary>
        private bool IsOutsideDateRange(DateTime date)
        {
            if (!_options.UseDateRange || date == DateTime.MinValue) return false;
            return (_options.DateFrom.HasValue && date.Date < _options.DateFrom.Value.Date) ||
                   (_options.DateTo.HasValue && date.Date > _options.DateTo.Value.Date);
        }
    }
}
