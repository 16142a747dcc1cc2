/*
 * Contract for one backup run: RunAsync reports progress and observes cancellation, and three
 * counters expose processed, skipped and error totals.
 */
using System.Threading;
using System.Threading.Tasks;
using ImapBackupTool.Core.Services;

namespace ImapBackupTool.Core.Backup
{
    public enum MessageBackupStatus
    {
        Saved,
        Skipped,
        LimitReached
    }

    public interface IBackupPipeline
    {
        int EmailsProcessed { get; }
        int EmailsSkipped { get; }
        int ErrorCount { get; }
        Task RunAsync(
            System.IProgress<BackupProgressInfo> progress,
            CancellationToken token);
    }
}
