/*
 * Metadata for one backed-up message: its IMAP UID within a folder, its header fields, and the
 * saved file's path, hash and size.
 */
using System;

namespace ImapBackupTool.Common.Models
{
    public class MessageRecord
    {
        public string AccountId { get; set; }
        public string FolderId { get; set; }
        public uint Uid { get; set; }
        public string MessageId { get; set; }
        public string Subject { get; set; }
        public string FromAddress { get; set; }
        public DateTime DateSent { get; set; }
        public string FilePath { get; set; }
        public string FileHash { get; set; }
        public long SizeBytes { get; set; }
    }
}
