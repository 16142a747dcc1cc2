/*
 * Wraps an authenticated IMAP client wrapper so that backup code gets plain values or exceptions
 * instead of Result objects. Connect and folder listing turn a failed Result into
 * InvalidOperationException, checking the token after each await. OpenFolderAsync lists a folder's
 * UIDs and remembers its path, which CloseFolderAsync later uses. DownloadAsync re-serialises one
 * message into EML bytes with CRLF line endings and copies a few header fields alongside.
 */
using ImapBackupTool.Common.Contracts;
using ImapBackupTool.Common.Helpers;
using ImapBackupTool.Common.Models;
using MailKit;
using MimeKit;
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

namespace ImapBackupTool.IMAP
{
    /// <summary>
    /// Real implementation of <see cref="IBackupMailClient"/> backed by an authenticated
    /// <see cref="ImapClientWrapper"/>. Disposing this client also disposes the wrapper.
    /// </summary>
    public sealed class ImapBackupMailClient : IBackupMailClient
    {
        private readonly ImapClientWrapper _client;

        /// <summary>
        /// Set only by OpenFolderAsync and read by CloseFolderAsync; it stays null until a folder
        /// has been opened.
        /// </summary>
        private string _folderPath;

        public ImapBackupMailClient(ImapClientWrapper client)
        {
            _client = client ?? throw new ArgumentNullException(nameof(client));
        }

        public bool IsConnected => _client.IsConnected;

        public async Task ConnectAsync(CancellationToken token)
        {
            Result result = await _client.ConnectAsync(token).ConfigureAwait(false);
            // Checked before the Result, so a cancelled token raises OperationCanceledException
            // even when the wrapper reported a failure.
            token.ThrowIfCancellationRequested();
            if (result.IsFailure)
            {
                throw new InvalidOperationException(result.ErrorMessage);
            }
        }

        public async Task<IReadOnlyList<FolderItem>> GetFoldersAsync(CancellationToken token)
        {
            Result<List<FolderItem>> result = await _client.GetFoldersAsync(token).ConfigureAwait(false);
            token.ThrowIfCancellationRequested();
            if (result.IsFailure)
            {
                throw new InvalidOperationException(result.ErrorMessage);
            }
            return result.Value;
        }

        public async Task<BackupFolderSnapshot> OpenFolderAsync(string path, CancellationToken token)
        {
            (List<UniqueId> uniqueIds, IMailFolder folder) = await _client.GetFolderUidsAndOpenAsync(path, startLocalUid: 0, token).ConfigureAwait(false);
            // Assigned only after the open call returns, so an open that throws keeps the
            // previously stored path.
            _folderPath = path;

            // Capacity is preset from the UID count; each UniqueId is reduced to its raw numeric
            // Id.
            List<uint> uids = new List<uint>(uniqueIds.Count);
            foreach (UniqueId uniqueId in uniqueIds)
            {
                uids.Add(uniqueId.Id);
            }

            return new BackupFolderSnapshot
            {
                UidValidity = folder.UidValidity,
                Uids = uids,
            };
        }

        public async Task<DownloadedEmail> DownloadAsync(string path, uint uid, uint uidValidity, CancellationToken token)
        {
            using MimeMessage message = await _client.DownloadMessageAsync(path, new UniqueId(uid), uidValidity, token).ConfigureAwait(false);
            using MemoryStream buffer = new MemoryStream();
            // IMAP delivers CRLF lines; the default format would write this platform's line ending.
            FormatOptions format = FormatOptions.Default.Clone();
            format.NewLineFormat = NewLineFormat.Dos;
            // Writes the whole message, headers and body, into the memory buffer.
            await message.WriteToAsync(format, buffer, token).ConfigureAwait(false);

            // DateSent keeps the DateTime part of the Date header's DateTimeOffset and drops its
            // offset.
            return new DownloadedEmail
            {
                EmlBytes = buffer.ToArray(),
                DateSent = message.Date.DateTime,
                MessageId = message.MessageId,
                Subject = message.Subject,
                FromAddress = message.From?.ToString(),
            };
        }

        public Task CloseFolderAsync(CancellationToken token)
        {
            // Closes whichever folder OpenFolderAsync opened last, whatever path DownloadAsync was
            // given.
            return _client.CloseFolderAsync(_folderPath, token);
        }

        public void Dispose()
        {
            _client.Dispose();
        }
    }
}
