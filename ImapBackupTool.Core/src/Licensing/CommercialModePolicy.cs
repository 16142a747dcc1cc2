using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace ImapBackupTool.Core.Licensing
{
    /// <summary>
    /// Applies the shareware rules for Migration Utility.
    ///
    /// Free edition: 10 emails per folder, full program features, watermarked exports.
    /// Commercial edition (paid, or an active trial on a commercial license): unlimited
    /// email migration with no watermarks.
    /// </summary>
    public sealed class CommercialModePolicy
    {
        /// <summary>Free-edition cap applied to each IMAP folder.</summary>
        public const int FreeEmailsPerFolder = 10;

        private static CommercialModePolicy _instance = new CommercialModePolicy(false);

        public static CommercialModePolicy Instance => _instance;

        public static void Configure(bool isCommercialLicensed)
        {
            _instance = new CommercialModePolicy(isCommercialLicensed);
        }

        private readonly bool _isCommercialLicensed;

        public CommercialModePolicy(bool isCommercialLicensed)
        {
            _isCommercialLicensed = isCommercialLicensed;
        }

        /// <summary>True when the app is running a paid (or active commercial trial).</summary>
        public bool IsCommercialEdition => _isCommercialLicensed;

        /// <summary>True when the app is running the free edition.</summary>
        public bool IsFreeEdition => !_isCommercialLicensed;

        /// <summary>True when migration and export are unlimited and watermark-free.</summary>
        public bool HasUnlimitedEmails => _isCommercialLicensed;

        /// <summary>
        /// Returns the count to display for progress / totals (capped per folder when free).
        /// </summary>
        public int GetEffectiveEmailTotal(int rawTotal, FreeTierEmailLimiter limiter = null)
        {
            if (!IsFreeEdition || rawTotal <= 0)
                return rawTotal;

            return Math.Min(rawTotal, FreeEmailsPerFolder);
        }

        /// <summary>
        /// Filters a list of exported/migrated file paths so the free edition never
        /// considers more than 10 emails per folder.
        ///
        /// <paramref name="folderByFile"/> maps expanded EML path to folder path.
        /// </summary>
        public List<string> LimitEmailFiles(IReadOnlyList<string> files,
            IReadOnlyDictionary<string, string> folderByFile)
        {
            if (files == null || files.Count == 0)
                return new List<string>();

            var ordered = files.Where(f => !string.IsNullOrWhiteSpace(f))
                               .OrderBy(f => f, StringComparer.OrdinalIgnoreCase)
                               .ToList();

            if (!IsFreeEdition)
                return ordered;

            var perFolder = new Dictionary<string, int>(StringComparer.Ordinal);
            var result = new List<string>();

            foreach (var file in ordered)
            {
                string normalizedPath = Path.GetFullPath(file);
                string folder = string.Empty;
                if (folderByFile != null)
                    folderByFile.TryGetValue(normalizedPath, out folder);

                folder = folder ?? string.Empty;
                int count;
                perFolder.TryGetValue(folder, out count);

                if (count >= FreeEmailsPerFolder)
                    continue;

                perFolder[folder] = count + 1;
                result.Add(file);
            }

            return result;
        }
    }
}
