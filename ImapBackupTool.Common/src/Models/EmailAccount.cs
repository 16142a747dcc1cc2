/*
 * A saved IMAP account with connection details, creation and last-backup times, and display
 * strings for the server and the last backup.
 */
using System;

namespace ImapBackupTool.Common.Models
{
    public class EmailAccount
    {
        public string Id { get; set; } = Guid.NewGuid().ToString();
        public string Email { get; set; }
        public string ProviderId { get; set; }
        public string ImapHost { get; set; }
        public int Port { get; set; } = 993;
        public bool UseSsl { get; set; } = true;
        public bool IsActive { get; set; } = true;
        /// <summary>
        /// Credentials are keyed by the account Id rather than by Email.
        /// </summary>
        public string CredentialKey => Id;
        public string StoragePath { get; set; }
        public DateTime CreatedAt { get; set; } = DateTime.UtcNow;
        public DateTime? LastBackupAt { get; set; }
        public int TotalBacked { get; set; }

        /// <summary>
        /// Shows STARTTLS whenever UseSsl is false, e.g. "imap.host:143  |  STARTTLS".
        /// </summary>
        public string ServerDisplay => $"{ImapHost}:{Port}  |  {(UseSsl ? "SSL/TLS" : "STARTTLS")}";
        public string LastBackupDisplay => LastBackupAt.HasValue
            ? $"Last backup: {LastBackupAt.Value:dd MMM yyyy  HH:mm}"
            : "Never backed up";
    }
}
