/*
 * Tracks incremental sync progress per folder. It also defines a snapshot of a folder's UIDs and a
 * downloaded message's raw EML bytes with its header fields.
 */
using System;
using System.Collections.Generic;

namespace ImapBackupTool.Common.Models
{
    public class SyncState
    {
        public string Id { get; set; } = Guid.NewGuid().ToString();
        public string AccountId { get; set; }
        public string FolderId { get; set; }
        public string FolderPath { get; set; }
        public string ScopeKey { get; set; }
        /// <summary>
        /// IMAP UIDs identify messages only while the folder's UIDVALIDITY is unchanged, so LastUid
        /// has meaning only alongside this value.
        /// </summary>
        public uint UidValidity { get; set; }
        public uint LastUid { get; set; }
        public DateTime LastSyncAt { get; set; } = DateTime.MinValue;
        public int TotalSynced { get; set; }
        public string Status { get; set; } = "Idle";

        /// <summary>
        /// A LastUid of 0 reads as never synced, since IMAP UIDs start at 1.
        /// </summary>
        public bool HasBeenSynced => LastUid != 0;
        /// <summary>
        /// LastSyncAt defaults to MinValue, but it is shown only once a UID has been recorded.
        /// </summary>
        public string LastSyncDisplay => HasBeenSynced
            ? LastSyncAt.ToLocalTime().ToString("dd MMM yyyy HH:mm")
            : "Never synced";
    }

    public sealed class BackupFolderSnapshot
    {
        public uint UidValidity { get; set; }
        public IReadOnlyList<uint> Uids { get; set; }
    }

    public sealed class DownloadedEmail
    {
        public byte[] EmlBytes { get; set; }
        public string MessageId { get; set; }
        public string Subject { get; set; }
        public string FromAddress { get; set; }
        public DateTime DateSent { get; set; }
    }
}
