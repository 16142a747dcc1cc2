/*
 * One node in the mailbox folder tree. It holds message counts, selection and expansion state,
 * child folders and the highest UID already synced.
 */
using System.Collections.Generic;

namespace ImapBackupTool.Common.Models
{
    public class FolderItem
    {
        public string FullPath { get; set; }
        public string DisplayName { get; set; }
        public int EmailCount { get; set; }
        public int NewCount { get; set; }
        public bool IsSelected { get; set; } = true;
        // Expand by default so the user immediately sees the full folder structure
        public bool IsExpanded { get; set; } = true;
        public List<FolderItem> Children { get; set; } = new List<FolderItem>();
        /// <summary>
        /// Null-safe, so a node whose Children was set to null reads as a leaf.
        /// </summary>
        public bool HasChildren => Children != null && Children.Count > 0;
        /// <summary>
        /// The count is appended only when positive, e.g. "Inbox (12)"; zero shows the bare name.
        /// </summary>
        public string DisplayWithCount => EmailCount > 0
            ? $"{DisplayName} ({EmailCount})"
            : DisplayName;
        public uint LastSyncedUid { get; set; }
    }
}
