/*
 * Types for copying mail from one IMAP account to another. Two endpoints hold server and
 * credentials, the options pick folders and filters, progress snapshots report a running copy, and
 * a result summarizes it. The folder count and display-name maps compare keys ignoring case.
 */
using System;
using System.Collections.Generic;

namespace ImapBackupTool.Common.Models
{
    public class ImapEndpoint
    {
        public string Email { get; set; }
        public string Password { get; set; }
        public string ImapHost { get; set; }
        public int Port { get; set; } = 993;
        public bool UseSsl { get; set; } = true;
        /// <summary>
        /// Same format as EmailAccount.ServerDisplay.
        /// </summary>
        public string ServerDisplay => string.Format("{0}:{1}  |  {2}", ImapHost, Port, UseSsl ? "SSL/TLS" : "STARTTLS");
    }

    public class ImapMergeOptions
    {
        public ImapEndpoint Source { get; set; } = new ImapEndpoint();
        public ImapEndpoint Destination { get; set; } = new ImapEndpoint();
        public List<string> SelectedFolderNames { get; set; } = new List<string>();
        /// <summary>
        /// Keys ignore case, so INBOX and Inbox resolve to the same entry.
        /// </summary>
        public Dictionary<string, int> FolderEmailCounts { get; set; } = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        public Dictionary<string, string> FolderDisplayNames { get; set; } = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        public bool UseDateRange { get; set; }
        public DateTime? DateFrom { get; set; }
        public DateTime? DateTo { get; set; }
        public bool OnlyUnread { get; set; }
        public bool OnlyFlagged { get; set; }
        public int MaxMessages { get; set; }
        public bool SkipDuplicates { get; set; } = true;
        /// <summary>
        /// Both default to true, so a merge skips duplicates and keeps the folder layout unless
        /// turned off.
        /// </summary>
        public bool PreserveFolderStructure { get; set; } = true;
    }

    public class ImapMergeProgress
    {
        public string Stage { get; set; }
        public string CurrentFolder { get; set; }
        public string CurrentSubject { get; set; }
        public int FolderIndex { get; set; }
        public int FolderCount { get; set; }
        public int CurrentFolderProcessed { get; set; }
        public int CurrentFolderTotal { get; set; }
        public int TotalProcessed { get; set; }
        public int TotalExpected { get; set; }
        public int Copied { get; set; }
        public int Skipped { get; set; }
        public int Failed { get; set; }
        /// <summary>
        /// Returns 0 when nothing is expected and is clamped to 0–100. For example, 150 of 600
        /// gives 25, and 700 of 600 is capped at 100.
        /// </summary>
        public double Percent => TotalExpected <= 0 ? 0 : Math.Max(0, Math.Min(100, TotalProcessed * 100.0 / TotalExpected));
    }

    /// <summary>
    /// Success and Cancelled are separate flags, and Warnings can collect non-fatal issues next to
    /// the counts.
    /// </summary>
    public class ImapMergeResult
    {
        public bool Success { get; set; }
        public bool Cancelled { get; set; }
        public int Copied { get; set; }
        public int Skipped { get; set; }
        public int Failed { get; set; }
        public string ErrorMessage { get; set; }
        public List<string> Warnings { get; set; } = new List<string>();
    }
}
