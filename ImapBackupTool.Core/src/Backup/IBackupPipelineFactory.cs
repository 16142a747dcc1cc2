/*
 * Builds a backup pipeline for one job from its options, password, job id and free-tier email
 * limiter.
 */
using ImapBackupTool.Common.Models;
using ImapBackupTool.Core.Licensing;

namespace ImapBackupTool.Core.Backup
{
    public interface IBackupPipelineFactory
    {
        IBackupPipeline Create(
            BackupOptions options,
            string password,
            string jobId,
            FreeTierEmailLimiter limiter);
    }
}
