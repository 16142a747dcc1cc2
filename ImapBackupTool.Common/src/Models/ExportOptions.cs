/*
 * Settings for one export: the layout mode, the account, the chosen folder paths with their
 * display names, and the output and session folders.
 */
using System.Collections.Generic;

namespace ImapBackupTool.Common.Models
{
    public class ExportOptions
    {
        public ExportLayoutMode LayoutMode { get; set; }
        public string AccountEmail { get; set; }
        public List<string> SelectedFolderPaths { get; set; } = new List<string>();
        public Dictionary<string, string> FolderDisplayNames { get; set; } = new Dictionary<string, string>();
        /// <summary>
        /// MemberwiseClone shares the collections, so both are rebuilt here and the copy can change
        /// independently; null collections become empty. The new dictionary uses the default
        /// comparer, not the source's.
        /// </summary>
        public ExportOptions Copy()
        {
            var copy = (ExportOptions)MemberwiseClone();
            copy.SelectedFolderPaths = SelectedFolderPaths == null
                ? new List<string>()
                : new List<string>(SelectedFolderPaths);
            copy.FolderDisplayNames = FolderDisplayNames == null
                ? new Dictionary<string, string>()
                : new Dictionary<string, string>(FolderDisplayNames);
            return copy;
        }

        public string OutputFolder { get; set; }

        public string ExportSessionFolder { get; set; }
    }
}
