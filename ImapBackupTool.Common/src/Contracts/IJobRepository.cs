/*
 * Declares backup job persistence: inserting a new job and updating an existing one.
 */
using System.Threading.Tasks;
using ImapBackupTool.Common.Models;

namespace ImapBackupTool.Common.Contracts;

public interface IJobRepository
{
    Task<bool> InsertJobAsync(BackupJob job);
    Task<bool> UpdateJobAsync(BackupJob job);
}
