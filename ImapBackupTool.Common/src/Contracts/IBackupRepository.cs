using System.Collections.Generic;
using System.Threading.Tasks;
using ImapBackupTool.Common.Models;

namespace ImapBackupTool.Common.Contracts;

/// <summary>
/// Database operations for the backup pipeline.
/// </summary>
public interface IBackupRepository
{
    Task<bool> SaveFolderAsync(string accountId, FolderItem folder);
    Task<SyncState?> GetSyncStateAsync(string accountId, string folderPath);
    Task<bool> UpdateSyncStateAsync(SyncState state);

    /// <summary>
    /// Batch-insert multiple MessageRecords in ONE database transaction.
    /// </summary>
    Task BulkInsertMessagesAsync(IReadOnlyList<MessageRecord> records);

    /// <summary>
    /// Bulk lookup: which stored message paths already have the given content hash?
    /// </summary>
    Task<IEnumerable<string>> GetMessagePathsByHashAsync(string accountId, string folderPath, string hash);
}
