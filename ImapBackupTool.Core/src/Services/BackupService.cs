/*
 * Runs one backup job and records its outcome. RunAsync validates and copies the options,
 * registers or refreshes the account, and inserts a Running job row. A pipeline from the injected
 * factory then does the transfer. Afterwards the final status and counters are written, and on
 * full success the account's last-backup data is updated. Every failure path inside the try still
 * attempts to persist the job as Cancelled or Failed, and reports the failure as a failed Result.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using ImapBackupTool.Common.Contracts;
using ImapBackupTool.Common.Helpers;
using ImapBackupTool.Common.Models;
using ImapBackupTool.Core.Backup;
using ImapBackupTool.Core.Licensing;

namespace ImapBackupTool.Core.Services
{
    public class BackupService
    {
        private readonly IAccountRepository _accounts;
        private readonly IJobRepository _jobs;
        private readonly IBackupPipelineFactory _pipelines;
        private readonly CommercialModePolicy _policy;

        public BackupService(IAccountRepository accounts, IJobRepository jobs, IBackupPipelineFactory pipelines, CommercialModePolicy policy)
        {
            _accounts = accounts ?? throw new ArgumentNullException(nameof(accounts));
            _jobs = jobs ?? throw new ArgumentNullException(nameof(jobs));
            _pipelines = pipelines ?? throw new ArgumentNullException(nameof(pipelines));
            _policy = policy ?? throw new ArgumentNullException(nameof(policy));
        }

        public async Task<Result<BackupJob>> RunAsync(
            BackupOptions options,
            string password,
            IProgress<BackupProgressInfo> progress,
            CancellationToken token = default,
            FreeTierEmailLimiter sharedFreeTierLimiter = null)
        {
            var validation = BackupOptionsValidator.Validate(options, password);
            if (validation.IsFailure)
                return Result<BackupJob>.Fail(validation.ErrorMessage);
            // Works on a copy so the changes below never reach the caller's options. The free
            // edition clears the folder selection, and a blank AccountId falls back to the e-mail
            // address.
            options = options.Copy();
            if (_policy.IsFreeEdition) options.SelectedFolders.Clear();
            if (string.IsNullOrWhiteSpace(options.AccountId)) options.AccountId = options.Email;

            var job = new BackupJob
            {
                Id = Guid.NewGuid().ToString(),
                AccountId = options.AccountId,
                AccountEmail = options.Email,
                Status = BackupStatus.Running,
                StartedAt = DateTime.UtcNow,
                SaveFormat = options.SaveFormat,
                DestinationPath = options.DestinationPath
            };

            // Declared outside the try so the catch blocks can read the counters the pipeline
            // reached. It stays null if failure comes earlier, and the counters then read 0.
            IBackupPipeline pipeline = null;
            try
            {
                token.ThrowIfCancellationRequested();
                // The account is saved before the job row, and the job row is inserted before the
                // pipeline starts, so a job that fails mid-run already has a row to update.
                await EnsureAccountRegisteredAsync(options).ConfigureAwait(false);
                RequireSaved(await _jobs.InsertJobAsync(job).ConfigureAwait(false), "job");
                // A limiter passed in by the caller lets several runs share one free-tier
                // allowance; otherwise each run gets its own.
                var limiter = sharedFreeTierLimiter ?? new FreeTierEmailLimiter(_policy);
                pipeline = _pipelines.Create(options, password, job.Id, limiter);
                await pipeline.RunAsync(progress, token).ConfigureAwait(false);
                // Any per-message error marks the whole job Failed even though the run finished.
                // The counts are kept, and the caller gets the retry hint as the failure message.
                job.Status = pipeline.ErrorCount == 0 ? BackupStatus.Completed : BackupStatus.Failed;
                if (pipeline.ErrorCount > 0)
                    job.ErrorSummary = "Backup incomplete. Run again to retry failed messages.";
                job.CompletedAt = DateTime.UtcNow;
                job.EmailsProcessed = pipeline.EmailsProcessed;
                job.EmailsSkipped = pipeline.EmailsSkipped;
                job.ErrorCount = pipeline.ErrorCount;
                RequireSaved(await _jobs.UpdateJobAsync(job).ConfigureAwait(false), "job status");
                // The account's last-backup time and total count are refreshed only after a fully
                // successful run.
                if (job.Status == BackupStatus.Completed)
                    await UpdateAccountLastBackupAsync(options.AccountId).ConfigureAwait(false);
                return job.Status == BackupStatus.Completed
                    ? Result<BackupJob>.Ok(job)
                    : Result<BackupJob>.Fail(job.ErrorSummary);
            }
            catch (OperationCanceledException)
            {
                // Caught before the general handler, so cancellation is recorded as Cancelled and
                // not counted as an extra error.
                job.Status = BackupStatus.Cancelled;
                job.CompletedAt = DateTime.UtcNow;
                job.ErrorSummary = "Backup was cancelled by user.";
                job.ErrorCount = pipeline?.ErrorCount ?? 0;
                job.EmailsProcessed = pipeline?.EmailsProcessed ?? 0;
                job.EmailsSkipped = pipeline?.EmailsSkipped ?? 0;
                await TrySaveFailedJobAsync(job).ConfigureAwait(false);
                return Result<BackupJob>.Fail("Backup cancelled.");
            }
            catch (Exception ex)
            {
                job.Status = BackupStatus.Failed;
                job.CompletedAt = DateTime.UtcNow;
                job.ErrorSummary = ex.Message;
                // Adds one for the exception itself. A pipeline with 2 message errors that then
                // throws reports 3, and an exception before the pipeline exists reports 1.
                job.ErrorCount = (pipeline?.ErrorCount ?? 0) + 1;
                job.EmailsProcessed = pipeline?.EmailsProcessed ?? 0;
                job.EmailsSkipped = pipeline?.EmailsSkipped ?? 0;
                await TrySaveFailedJobAsync(job).ConfigureAwait(false);
                return Result<BackupJob>.Fail(ex.Message);
            }
        }

        /// <summary>
        /// Turns a false save result into an exception, so inside RunAsync it reaches the general
        /// catch and fails the job.
        /// </summary>
        private static void RequireSaved(bool saved, string item)
        {
            if (!saved)
                throw new InvalidOperationException("Could not persist the backup " + item + ".");
        }

        /// <summary>
        /// A failed final write is only logged, so the cancellation or error result still reaches
        /// the caller.
        /// </summary>
        private async Task TrySaveFailedJobAsync(BackupJob job)
        {
            try
            {
                RequireSaved(await _jobs.UpdateJobAsync(job).ConfigureAwait(false), "job status");
            }
            catch (Exception updateEx)
            {
                AppLogger.Error("Could not persist status for backup " + job.Id + ": " + job.ErrorSummary, updateEx);
            }
        }

        /// <summary>
        /// Creates the account on first use or refreshes the stored one. Connection details,
        /// storage path and detected provider are overwritten from the current options on every
        /// run, while an existing account keeps its Id, CreatedAt and IsActive.
        /// </summary>
        private async Task EnsureAccountRegisteredAsync(BackupOptions options)
        {
            var existing = await _accounts.GetAccountByIdAsync(options.AccountId).ConfigureAwait(false);
            var account = existing ?? new EmailAccount
            {
                Id = options.AccountId,
                Email = options.Email,
                CreatedAt = DateTime.UtcNow,
                IsActive = true
            };
            account.Email = options.Email;
            account.ImapHost = options.ImapHost;
            account.Port = options.Port;
            account.UseSsl = options.UseSsl;
            account.StoragePath = options.DestinationPath;
            account.ProviderId = ProviderConfig.DetectProviderIdFromHost(options.ImapHost);
            RequireSaved(await _accounts.SaveAccountAsync(account).ConfigureAwait(false), "account");
        }

        /// <summary>
        /// Does nothing for a blank id or an account that cannot be found. TotalBacked is recounted
        /// from stored messages, not incremented.
        /// </summary>
        private async Task UpdateAccountLastBackupAsync(string accountId)
        {
            if (string.IsNullOrWhiteSpace(accountId))
                return;

            var account = await _accounts.GetAccountByIdAsync(accountId).ConfigureAwait(false);
            if (account == null)
                return;

            account.LastBackupAt = DateTime.UtcNow;
            account.TotalBacked = await _accounts.GetMessageCountAsync(accountId).ConfigureAwait(false);
            RequireSaved(await _accounts.SaveAccountAsync(account).ConfigureAwait(false), "account");
        }
    }

    /// <summary>
    /// Snapshot passed to IProgress. FolderIndex defaults to -1, the same value the tracker sends
    /// when no folder index is given.
    /// </summary>
    public class BackupProgressInfo
    {
        public int PercentComplete { get; set; }
        public string CurrentFolder { get; set; }
        public int EmailsDone { get; set; }
        public int TotalEmails { get; set; }
        public double SpeedMbps { get; set; }
        public int EtaSeconds { get; set; }
        public string StatusMessage { get; set; }
        public int FolderIndex { get; set; } = -1;
        public int FolderDone { get; set; }
        public int FolderTotal { get; set; }
        public bool FreeLimitReached { get; set; }
    }
}
