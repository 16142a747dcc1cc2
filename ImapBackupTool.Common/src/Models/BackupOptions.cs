/*
 * Carries the settings for one backup run (server, folders, output format, PST split size, date
 * range and sync flags) together with checks that validate the date range and destination.
 */
using System.Collections.Generic;

namespace ImapBackupTool.Common.Models
{
    public class BackupOptions
    {
        public string AccountId { get; set; }
        public string Email { get; set; }
        public string ImapHost { get; set; }
        public int Port { get; set; } = 993;
        public bool UseSsl { get; set; } = true;
        public List<string> SelectedFolders { get; set; } = new List<string>();
        public ExportFormat SaveFormat { get; set; }
        public string DestinationPath { get; set; }
        public bool SplitPst { get; set; }
        public int SplitSizeGb { get; set; } = 2;
        public bool UseDateRange { get; set; }
        public System.DateTime? DateFrom { get; set; }
        public System.DateTime? DateTo { get; set; }
        public bool SkipDuplicates { get; set; }
        public bool UseCompression { get; set; }
        public bool UseEncryption { get; set; }
        public bool VerifyIntegrity { get; set; } = true;
        public bool IncrementalSync { get; set; } = true;

        /// <summary>
        /// MemberwiseClone shares reference fields, so SelectedFolders is copied into a new list to
        /// keep edits to the copy away from the original. A null list becomes an empty one.
        /// </summary>
        public BackupOptions Copy()
        {
            var copy = (BackupOptions)MemberwiseClone();
            copy.SelectedFolders = SelectedFolders == null ? new List<string>() : new List<string>(SelectedFolders);
            return copy;
        }

        /// <summary>
        /// With the range off, any dates pass. With it on, both ends must be set and From may equal
        /// To, so a single-day range is valid while From after To is not.
        /// </summary>
        public bool IsDateRangeValid => UseDateRange
            ? DateFrom.HasValue && DateTo.HasValue && DateFrom <= DateTo
            : true;

        /// <summary>
        /// Only checks that a path was given, not that it exists.
        /// </summary>
        public bool IsDestinationValid => !string.IsNullOrWhiteSpace(DestinationPath);
    }
}
