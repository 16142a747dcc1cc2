/*
 * Holds user preferences as instance properties, alongside static helpers that fix where config,
 * tokens, database, logs and backups live. Most paths are built from ApplicationDataFolder under
 * the local application data directory, so changing it moves them all together.
 * EnsureBackupContainerPath normalizes a chosen destination so that backups go inside a folder
 * carrying the container name.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace ImapBackupTool.Common.Models
{
    public class AppSettings
    {
        public const string ProductVersion = "3.0.0";
        public const string CompanyFolderName = "SelnoTo";
        public const string ProductFolderName = "ImapMigrationTool";
        public const string BackupContainerFolderName = "Imap backup &migration";

        /// <summary>
        /// Builds a new instance on every access, so changes made to one result are not seen
        /// through the next.
        /// </summary>
        public static AppSettings Default => new AppSettings();

        public bool UseCompression { get; set; } = false;
        public bool UseEncryption { get; set; } = false;
        public bool SkipDuplicates { get; set; }
        public bool AllowInvalidSslCertificates { get; set; } = false;
        /// <summary>
        /// Recomputed from ConfigFolder on each access.
        /// </summary>
        public static string DefaultEncryptionKeyStoragePath => Path.Combine(ConfigFolder, "EncryptionKeys");
        public static string DefaultBackupFolder => Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),
            BackupContainerFolderName);

        /// <summary>
        /// Returns empty for null or blank input. Otherwise it trims whitespace and trailing
        /// separators, then appends the container folder unless the last segment already matches it
        /// ignoring case. For example, D:\Mail\ becomes D:\Mail\Imap backup &amp;migration, while a
        /// path already ending in imap BACKUP &amp;migration comes back unchanged, so repeated
        /// calls never nest the folder.
        /// </summary>
        public static string EnsureBackupContainerPath(string selectedPath)
        {
            if (string.IsNullOrWhiteSpace(selectedPath))
                return string.Empty;

            string trimmed = selectedPath.Trim();
            // Taken before trimming so that a bare root can be restored below. For D:\ the root
            // has length 3, trimming leaves D: with length 2, and the root is put back.
            string root = Path.GetPathRoot(trimmed);
            trimmed = trimmed.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            // A drive root keeps its separator, so the container goes under the root itself.
            if (trimmed.Length < root.Length)
                trimmed = root;
            string leafName = Path.GetFileName(trimmed);

            if (!string.Equals(leafName, BackupContainerFolderName, StringComparison.OrdinalIgnoreCase))
                return Path.Combine(trimmed, BackupContainerFolderName);

            return trimmed;
        }

        public static string ApplicationDataFolder => Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            CompanyFolderName,
            ProductFolderName);

        /// <summary>
        /// Folder of the running executable, without a trailing separator.
        /// </summary>
        public static string LegacyApplicationFolder => AppDomain.CurrentDomain.BaseDirectory.TrimEnd
            (Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);

        public static string ConfigFolder => Path.Combine(ApplicationDataFolder, "Config");
        public static string SettingsFilePath => Path.Combine(ConfigFolder, "app_settings.json");
        public static string AccountsFilePath => Path.Combine(ConfigFolder, "accounts.json");
        public static string TokensFolder => Path.Combine(ConfigFolder, "tokens");
        public static string DatabasePath => Path.Combine(ApplicationDataFolder, "Database", "imap_backup.db");
        public static string LogsFolder => Path.Combine(ApplicationDataFolder, "Logs");
        public string Theme { get; set; } = "Light";
        public bool VerifyIntegrity { get; set; } = true;
        /// <summary>
        /// Per-user timeout in seconds; its default equals ImapClientSettings.TimeoutSeconds.
        /// </summary>
        public int ImapTimeoutSeconds { get; set; } = 120;
        /// <summary>
        /// Starts as DefaultEncryptionKeyStoragePath, evaluated when the instance is constructed.
        /// </summary>
        public string EncryptionKeyStoragePath { get; set; } = DefaultEncryptionKeyStoragePath;
        public MultiBackupMode MultiAccountBackupMode { get; set; }
        public List<string> RecentEmailAddresses { get; set; } = new List<string>();
        public List<string> RecentDestinationEmailAddresses { get; set; } = new List<string>();
        public string LastBackupDestinationPath { get; set; } = string.Empty;
    }
}
