using System;
using System.Threading;
using System.Threading.Tasks;
using ImapBackupTool.Common.Helpers;

namespace ImapBackupTool.Common.Contracts;

/// <summary>
/// Handles local disk storage for .eml files and integrity verification.
/// </summary>
public interface IBackupStorage
{
    string BackupIdentity { get; }
    bool ContainsBackupFile(string path);
    IDisposable AcquireAccountBackupLock(string accountId);

    /// <summary>
    /// Saves raw .eml bytes to disk under the standard directory structure.
    /// </summary>
    Task<Result<(string FilePath, string Sha256Hash)>> SaveEmlAsync(
        string accountId,
        string folderPath,
        uint uid,
        DateTime dateSent,
        byte[] emlBytes,
        CancellationToken token = default);

    /// <summary>
    /// Re-reads the file from disk and confirms its SHA-256 matches <paramref name="hash"/>.
    /// </summary>
    Task<bool> VerifyIntegrityAsync(string path, string hash, CancellationToken token = default);

    void RecordFailedUid(string jobId, uint uid, string reason);
}
