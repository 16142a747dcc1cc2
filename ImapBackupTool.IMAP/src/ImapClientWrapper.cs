/*
 * One authenticated MailKit IMAP session for one account. useSsl true means TLS on connect, false
 * means STARTTLS. Folders are only ever opened read-only and messages are fetched with peeks, so
 * nothing on the server changes. Connection and listing failures come back as a failed Result;
 * cancellation is rethrown.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using ImapBackupTool.Common.Helpers;
using ImapBackupTool.Common.Models;
using MailKit;
using MailKit.Net.Imap;
using MailKit.Search;
using MailKit.Security;
using MimeKit;

namespace ImapBackupTool.IMAP
{
    public sealed class ImapClientWrapper : IDisposable
    {
        /// <summary>
        /// Dispose disconnects this client and then disposes it.
        /// </summary>
        private readonly ImapClient _client = new ImapClient();
        private readonly string _host;
        private readonly int _port;
        private readonly bool _useSsl;
        private readonly string _email;
        private readonly string _password;
        /// <summary>
        /// This is the last folder opened by OpenReadOnlyAsync. It is reused while it stays open
        /// under the same full name, so repeated downloads from one folder skip reopening it.
        /// </summary>
        private IMailFolder _openFolder;

        public ImapClientWrapper(string host, int port, bool useSsl, string email, string password,
            bool allowInvalidCertificates, int timeoutSeconds)
        {
            _host = host;
            _port = port;
            _useSsl = useSsl;
            _email = email;
            _password = password;
            // Seconds become MailKit's milliseconds, e.g. 30 gives 30000. Zero or a negative value
            // keeps the client's default timeout.
            if (timeoutSeconds > 0)
                _client.Timeout = timeoutSeconds * 1000;
            // When set, every server certificate is accepted whatever its validation errors.
            if (allowInvalidCertificates)
                _client.ServerCertificateValidationCallback = (sender, certificate, chain, errors) => true;
        }

        public bool IsConnected => _client.IsConnected;

        public async Task<Result> ConnectAsync(CancellationToken token)
        {
            try
            {
                var security = _useSsl ? SecureSocketOptions.SslOnConnect : SecureSocketOptions.StartTls;
                await _client.ConnectAsync(_host, _port, security, token).ConfigureAwait(false);
                // Authentication follows the connect on the same client. An
                // AuthenticationException gives the sign-in message, and any other exception gives
                // the connection message.
                await _client.AuthenticateAsync(_email, _password, token).ConfigureAwait(false);
                return Result.Ok();
            }
            catch (OperationCanceledException) { throw; }
            catch (AuthenticationException ex)
            {
                return Result.Fail("Sign-in to " + _host + " failed for " + _email + ": " + ex.Message);
            }
            catch (Exception ex)
            {
                return Result.Fail("Could not connect to " + _host + ":" + _port + ": " + ex.Message);
            }
        }

        /// <summary>
        /// Every selectable folder of the personal namespace as a flat list, with its message count.
        /// </summary>
        public async Task<Result<List<FolderItem>>> GetFoldersAsync(CancellationToken token)
        {
            try
            {
                // The first personal namespace is used. A server that reports none falls back to a
                // root namespace with '/' as separator and an empty path.
                var ns = _client.PersonalNamespaces.Count > 0 ? _client.PersonalNamespaces[0] : new FolderNamespace('/', "");
                // StatusItems.Count asks for each folder's message count with the listing, and
                // false lists all folders, not only subscribed ones.
                var folders = await _client.GetFoldersAsync(ns, StatusItems.Count, false, token).ConfigureAwait(false);
                var result = new List<FolderItem>();
                foreach (var folder in folders)
                {
                    // Folders that cannot be selected or do not exist, such as pure containers of
                    // subfolders, are left out.
                    if ((folder.Attributes & (FolderAttributes.NoSelect | FolderAttributes.NonExistent)) != 0)
                        continue;
                    result.Add(new FolderItem { FullPath = folder.FullName, DisplayName = folder.Name, EmailCount = folder.Count });
                }
                return Result<List<FolderItem>>.Ok(result);
            }
            catch (OperationCanceledException) { throw; }
            catch (Exception ex)
            {
                return Result<List<FolderItem>>.Fail("Could not list folders: " + ex.Message);
            }
        }

        /// <summary>
        /// Opens the folder read-only and returns the UIDs above <paramref name="startLocalUid"/>.
        /// </summary>
        public async Task<(List<UniqueId> uids, IMailFolder folder)> GetFolderUidsAndOpenAsync(
            string path, uint startLocalUid, CancellationToken token)
        {
            var folder = await OpenReadOnlyAsync(path, token).ConfigureAwait(false);
            // A start UID of 0 means nothing is stored locally, so every message is searched.
            // Otherwise the range starts just above it, e.g. 150 searches UIDs 151 up to the
            // largest.
            var query = startLocalUid == 0
                ? SearchQuery.All
                : SearchQuery.Uids(new UniqueIdRange(new UniqueId(startLocalUid + 1), UniqueId.MaxValue));
            var uids = await folder.SearchAsync(query, token).ConfigureAwait(false);
            // The folder comes back with the UIDs and stays cached as the open folder for later
            // downloads.
            return (new List<UniqueId>(uids), folder);
        }

        public async Task<MimeMessage> DownloadMessageAsync(string path, UniqueId uid, uint uidValidity, CancellationToken token)
        {
            var folder = await OpenReadOnlyAsync(path, token).ConfigureAwait(false);
            // The recorded UIDVALIDITY must equal the folder's current one, because a new value
            // means stored UIDs no longer name the same messages. A mismatch throws instead of
            // downloading.
            if (folder.UidValidity != uidValidity)
                throw new InvalidOperationException("The UIDVALIDITY of " + path + " changed; the folder must be scanned again.");
            // Unlike the connect and listing methods, failures here are thrown, not returned as a
            // Result.
            return await folder.GetMessageAsync(uid, token).ConfigureAwait(false);
        }

        public async Task CloseFolderAsync(string path, CancellationToken token)
        {
            // path is not consulted: whatever folder is cached gets closed. The cache is cleared
            // first, so a close that throws still leaves no cached folder behind.
            var folder = _openFolder;
            _openFolder = null;
            // false closes without expunging. The close is skipped when the folder is already
            // closed or the connection is gone.
            if (folder != null && folder.IsOpen && _client.IsConnected)
                await folder.CloseAsync(false, token).ConfigureAwait(false);
        }

        private async Task<IMailFolder> OpenReadOnlyAsync(string path, CancellationToken token)
        {
            // Reuse needs the cached folder to be open and its full name to equal path by ordinal
            // comparison.
            if (_openFolder != null && _openFolder.IsOpen && _openFolder.FullName == path)
                return _openFolder;
            var folder = await _client.GetFolderAsync(path, token).ConfigureAwait(false);
            // IMAP keeps one selected folder per session, so opening this one replaces the
            // previous selection, and the cache now points here.
            await folder.OpenAsync(FolderAccess.ReadOnly, token).ConfigureAwait(false);
            _openFolder = folder;
            return folder;
        }

        public void Dispose()
        {
            try
            {
                // A graceful disconnect is tried first. Its failure is only logged, so the client
                // is still disposed.
                if (_client.IsConnected)
                    _client.Disconnect(true);
            }
            catch (Exception ex)
            {
                AppLogger.Warning("IMAP disconnect failed.", ex);
            }
            _client.Dispose();
        }
    }
}
