/*
 * Declares the mail-server operations the backup pipeline relies on: connecting, listing folders,
 * opening a folder as a snapshot, downloading single messages, and closing the folder again.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using ImapBackupTool.Common.Models;

namespace ImapBackupTool.Common.Contracts;

/// <summary>
/// Minimal IMAP operations required by the backup pipeline.
/// </summary>
public interface IBackupMailClient : IDisposable
{
    bool IsConnected { get; }
    Task ConnectAsync(CancellationToken token);
    Task<IReadOnlyList<FolderItem>> GetFoldersAsync(CancellationToken token);
    Task<BackupFolderSnapshot?> OpenFolderAsync(string path, CancellationToken token);
    /// <summary>
    /// Takes the folder's UID validity alongside the UID, since in IMAP a UID only identifies a
    /// message under one validity value.
    /// </summary>
    Task<DownloadedEmail?> DownloadAsync(string path, uint uid, uint uidValidity, CancellationToken token);
    Task CloseFolderAsync(CancellationToken token);
}
