/*
 * Groups cached EML files by the mail folder they came from, then names an output directory for
 * each group and a base file name for each email, under a root of output folder, account folder
 * and session folder. Build takes the first path segment below the EML root as the sanitised
 * folder name. It maps that segment back to an IMAP path, preferring a recorded per-file path when
 * one is present, and drops folders that are not selected. It then sorts the groups by display
 * name, makes their directory names unique, and assigns unique file names within each group. The
 * sanitising helpers produce the names used at every level.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using ImapBackupTool.Common.Models;

namespace ImapBackupTool.Core.Export
{
    /// <summary>
    /// Per-email filesystem item for hierarchical export.
    /// </summary>
    public sealed class ExportEmailItem
    {
        public string EmlPath { get; set; }
        public string Subject { get; set; }
        /// <summary>
        /// Set by AssignUniqueFileNames, without an extension, and unique case-insensitively within
        /// its group.
        /// </summary>
        public string FileBaseName { get; set; }
    }

    /// <summary>
    /// One server folder's worth of emails for hierarchical export.
    /// </summary>
    public sealed class ExportFolderGroup
    {
        public string DisplayName { get; set; }
        /// <summary>
        /// Filled only after all emails are grouped, and unique case-insensitively across the whole
        /// plan.
        /// </summary>
        public string OutputFolderName { get; set; }
        /// <summary>
        /// The grouping key, compared ordinally, so "INBOX" and "Inbox" end up in separate groups.
        /// </summary>
        public string FullImapPath { get; set; }
        public List<ExportEmailItem> Emails { get; set; } = new List<ExportEmailItem>();
    }

    /// <summary>
    /// Plan for hierarchical export (Mailbox / N Folders file layout).
    /// </summary>
    public sealed class ExportMailboxPlan
    {
        public string ExportRoot { get; set; }
        public List<ExportFolderGroup> Folders { get; set; } = new List<ExportFolderGroup>();
        /// <summary>
        /// The sum of the email counts of all groups.
        /// </summary>
        public int TotalEmails { get; set; }
    }

    /// <summary>
    /// Scans a per-email EML cache tree and builds Mailbox / N Folders export layout.
    /// Output root: {OutputFolder}/{Email}/{ExportSessionFolder}/
    /// </summary>
    public static class ExportMailboxLayout
    {
        /// <summary>
        /// Entries in emlFiles are skipped without error when they are blank, missing on disk,
        /// outside emlRoot, or directly in emlRoot with no folder segment. Both index dictionaries
        /// are looked up by the Path.GetFullPath form of each file.
        /// </summary>
        public static ExportMailboxPlan Build(
            string emlRoot,
            IReadOnlyList<string> emlFiles,
            ExportOptions options,
            IReadOnlyDictionary<string, string> pathSubjectIndex = null,
            IReadOnlyDictionary<string, string> pathFolderIndex = null)
        {
            if (string.IsNullOrWhiteSpace(emlRoot))
                throw new ArgumentException("EML root is required.", nameof(emlRoot));

            // A null options object gives the defaults, so the code below can read its properties
            // without null checks.
            options = options ?? new ExportOptions();

            // Session folder name, sanitised for the filesystem.
            var sessionSeg = SanitisePathSegment(string.IsNullOrWhiteSpace(options.ExportSessionFolder)
                ? CreateExportSessionFolderName()
                : options.ExportSessionFolder);

            // {OutputFolder}/{Email}/{ExportSessionFolder}/
            string exportRoot = Path.Combine(
                options.OutputFolder ?? string.Empty,
                SanitiseEmailFolder(options.AccountEmail),
                sessionSeg);

            // Built from display-name keys, so a sanitised folder segment can be turned back into
            // its original IMAP path.
            var folderMap = BuildSanitisedFolderMap(options.FolderDisplayNames);
            var selected = BuildSelectedFolderSet(options);

            var groups = new Dictionary<string, ExportFolderGroup>(StringComparer.Ordinal);
            var plan = new ExportMailboxPlan { ExportRoot = exportRoot };

            foreach (string emlFile in emlFiles)
            {
                if (string.IsNullOrWhiteSpace(emlFile) || !File.Exists(emlFile))
                    continue;

                string relative = GetRelativePath(emlRoot, emlFile);
                if (string.IsNullOrEmpty(relative))
                    continue;

                // For example, "INBOX/123.eml" splits into ["INBOX", "123.eml"]. Only the first
                // segment names the folder, so any deeper directories fall into that top-level
                // group.
                string[] relParts = relative.Split(new[] { '\\', '/' }, StringSplitOptions.RemoveEmptyEntries);
                if (relParts.Length < 2)
                    continue;

                string sanitisedFolder = relParts[0];

                string fullImapPath;
                // When no display-name key sanitises to this segment, the sanitised segment itself
                // serves as the IMAP path.
                if (!folderMap.TryGetValue(sanitisedFolder, out fullImapPath))
                    fullImapPath = sanitisedFolder;

                // Prefer the IMAP FolderPath recorded at download time.
                bool hasRecorded = false;
                if (pathFolderIndex != null)
                {
                    string absEml = Path.GetFullPath(emlFile);
                    string recorded;
                    if (pathFolderIndex.TryGetValue(absEml, out recorded))
                    {
                        hasRecorded = true;
                        fullImapPath = recorded;
                    }
                }

                // An empty selection keeps every folder. A recorded path must match a selected
                // path exactly. Otherwise IsSelectedFolder's looser matching applies, because only
                // the sanitised segment is known.
                if (selected.Count > 0 &&
                    !(hasRecorded
                        ? selected.Contains(fullImapPath)
                        : IsSelectedFolder(fullImapPath, sanitisedFolder, selected)))
                    continue;

                // Without a configured display name, the fallback is the recorded path or the
                // sanitised segment with underscores turned into spaces.
                string displayName = ResolveDisplayName(fullImapPath,
                    hasRecorded ? fullImapPath : sanitisedFolder, options.FolderDisplayNames);

                if (!groups.TryGetValue(fullImapPath, out var group))
                {
                    group = new ExportFolderGroup
                    {
                        DisplayName = displayName,
                        FullImapPath = fullImapPath
                    };
                    groups[fullImapPath] = group;
                }

                string key = Path.GetFullPath(emlFile);
                string subject = null;
                if (pathSubjectIndex != null && pathSubjectIndex.TryGetValue(key, out var subj))
                    subject = subj;

                // A blank subject becomes "(No subject)". SanitiseFileName keeps this text as a
                // file name, because parentheses are valid.
                group.Emails.Add(new ExportEmailItem
                {
                    EmlPath = emlFile,
                    Subject = string.IsNullOrWhiteSpace(subject) ? "(No subject)" : subject.Trim()
                });
            }

            var usedFolderDirs = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            // Sorting by display name makes the order of the numbered suffixes follow that name
            // order.
            foreach (var group in groups.Values.OrderBy(g => g.DisplayName, StringComparer.OrdinalIgnoreCase))
            {
                string dirBase = SanitiseFileName(group.DisplayName, 60);
                string dir = dirBase;
                int n = 1;
                // The counter starts at 1 and is pre-incremented, so two groups named "Sent" get
                // "Sent" and "Sent (2)". A suffix can push a name past the 60-character cut.
                while (!usedFolderDirs.Add(dir))
                    dir = dirBase + " (" + (++n) + ")";
                group.OutputFolderName = dir;

                AssignUniqueFileNames(group);
                plan.Folders.Add(group);
                plan.TotalEmails += group.Emails.Count;
            }

            return plan;
        }

        public static string SanitiseEmailFolder(string email)
        {
            if (string.IsNullOrWhiteSpace(email))
                return "Mailbox";
            string s = email.Trim().Replace("@", "_at_");
            return SanitisePathSegment(s);
        }

        /// <summary>
        /// The result combines local time down to milliseconds with the first 8 hex characters of a
        /// new GUID, so two sessions started in the same millisecond still differ.
        /// </summary>
        public static string CreateExportSessionFolderName()
        {
            return DateTime.Now.ToString("yyyy-MM-dd_HHmmss_fff") + "_" +
                   Guid.NewGuid().ToString("N").Substring(0, 8);
        }

        /// <summary>
        /// Returns "_" for blank input or for input made only of spaces and dots. The last
        /// replacement turns both '/' and '\\' into '_', whichever of them the platform's invalid
        /// list already covered.
        /// </summary>
        public static string SanitisePathSegment(string name)
        {
            if (string.IsNullOrWhiteSpace(name))
                return "_";
            foreach (var c in Path.GetInvalidFileNameChars())
                name = name.Replace(c, '_');
            if (name.TrimEnd(' ', '.').Length == 0)
                return "_";
            return name.Replace('/', '_').Replace('\\', '_');
        }

        /// <summary>
        /// Trimming and removal of trailing dots happen before the length cut, and the cut text is
        /// trimmed again. Input that sanitises to nothing becomes "no_subject".
        /// </summary>
        public static string SanitiseFileName(string name, int maxLength = 80)
        {
            if (string.IsNullOrWhiteSpace(name))
                return "no_subject";
            foreach (var c in Path.GetInvalidFileNameChars())
                name = name.Replace(c, '_');
            name = name.Trim().TrimEnd('.');
            if (name.Length == 0)
                return "no_subject";
            if (name.Length <= maxLength)
                return name;
            return name.Substring(0, maxLength).TrimEnd();
        }

        /// <summary>
        /// Unknown formats fall back to ".dat".
        /// </summary>
        public static string GetMergedExtension(ExportFormat format)
        {
            switch (format)
            {
                case ExportFormat.PDF: return ".pdf";
                case ExportFormat.HTML: return ".html";
                case ExportFormat.PST: return ".pst";
                case ExportFormat.MBOX: return ".mbox";
                case ExportFormat.EML: return ".eml";
                case ExportFormat.MSG: return ".msg";
                case ExportFormat.OST: return ".ost";
                default: return ".dat";
            }
        }

        /// <summary>
        /// Gives the same extension as GetMergedExtension for every listed format.
        /// </summary>
        public static string GetPerEmailExtension(ExportFormat format)
        {
            switch (format)
            {
                case ExportFormat.PDF: return ".pdf";
                case ExportFormat.HTML: return ".html";
                case ExportFormat.EML: return ".eml";
                case ExportFormat.MBOX: return ".mbox";
                case ExportFormat.MSG: return ".msg";
                case ExportFormat.PST: return ".pst";
                case ExportFormat.OST: return ".ost";
                default: return ".dat";
            }
        }

        /// <summary>
        /// Matching runs in three steps: the exact IMAP path, the exact sanitised segment, and then
        /// each selected path sanitised and compared case-insensitively with the segment.
        /// </summary>
        private static bool IsSelectedFolder(string fullImapPath, string sanitisedFolder, HashSet<string> selectedFolders)
        {
            if (selectedFolders.Contains(fullImapPath))
                return true;
            if (selectedFolders.Contains(sanitisedFolder))
                return true;
            foreach (var sel in selectedFolders)
            {
                if (SanitisePathSegment(sel).Equals(sanitisedFolder, StringComparison.OrdinalIgnoreCase))
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Selected paths are trimmed, blank ones are dropped, and the rest are compared ordinally.
        /// </summary>
        private static HashSet<string> BuildSelectedFolderSet(ExportOptions options)
        {
            var set = new HashSet<string>(StringComparer.Ordinal);
            if (options?.SelectedFolderPaths == null)
                return set;
            foreach (var path in options.SelectedFolderPaths)
            {
                if (!string.IsNullOrWhiteSpace(path))
                    set.Add(path.Trim());
            }
            return set;
        }

        /// <summary>
        /// If two keys sanitise to the same segment, the later key overwrites the earlier one.
        /// </summary>
        private static Dictionary<string, string> BuildSanitisedFolderMap(Dictionary<string, string> folderDisplayNames)
        {
            var map = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            if (folderDisplayNames == null)
                return map;
            foreach (var kv in folderDisplayNames)
            {
                if (string.IsNullOrWhiteSpace(kv.Key))
                    continue;
                map[SanitisePathSegment(kv.Key)] = kv.Key;
            }
            return map;
        }

        /// <summary>
        /// The second argument holds the recorded IMAP path, not a sanitised segment, when one was
        /// recorded.
        /// </summary>
        private static string ResolveDisplayName(string fullImapPath, string sanitisedFolder,
            Dictionary<string, string> folderDisplayNames)
        {
            if (folderDisplayNames != null &&
                folderDisplayNames.TryGetValue(fullImapPath, out var dn) &&
                !string.IsNullOrWhiteSpace(dn))
            {
                return dn.Trim();
            }
            return sanitisedFolder.Replace('_', ' ');
        }

        /// <summary>
        /// Names follow the order of group.Emails, which is the order of emlFiles, so for equal
        /// subjects the earlier file keeps the plain name.
        /// </summary>
        private static void AssignUniqueFileNames(ExportFolderGroup group)
        {
            var used = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var item in group.Emails)
            {
                string baseName = SanitiseFileName(item.Subject);
                string name = baseName;
                int n = 1;
                while (!used.Add(name))
                    name = baseName + " (" + (++n) + ")";
                item.FileBaseName = name;
            }
        }

        /// <summary>
        /// Requiring a separator after the root keeps "C:\cache2\x" from counting as inside
        /// "C:\cache". The check ignores case, and paths outside the root give null.
        /// </summary>
        private static string GetRelativePath(string root, string fullPath)
        {
            string rootFull = Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            string pathFull = Path.GetFullPath(fullPath);
            if (!pathFull.StartsWith(rootFull + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
                return null;
            return pathFull.Substring(rootFull.Length).TrimStart(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        }
    }
}
