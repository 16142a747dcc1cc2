/*
 * Appends timestamped, level-tagged lines to a log file under the application data folder, and
 * also holds process-wide IMAP client settings. Logging never throws, because any failure while
 * formatting or writing is swallowed. That lets callers such as AppLinks log from inside their own
 * catch blocks.
 */
using System;
using System.IO;
using ImapBackupTool.Common.Models;

namespace ImapBackupTool.Common.Helpers
{
    public static class AppLogger
    {
        private static readonly object Sync = new object();

        public static void Info(string message) => Write("INFO", message, null);
        public static void Warning(string message, Exception ex = null) => Write("WARN", message, ex);
        public static void Error(string message, Exception ex = null) => Write("ERROR", message, ex);

        private static void Write(string level, string message, Exception ex)
        {
            try
            {
                string line = $"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} [{level}] {message}";
                if (ex != null) line += Environment.NewLine + ex;
                // The lock keeps appends from concurrent threads in this process from interleaving
                // within the file.
                lock (Sync)
                {
                    Directory.CreateDirectory(AppSettings.LogsFolder);
                    // The name uses today's local date, so each calendar day gets its own file and
                    // a write after midnight starts a new one.
                    string fileName = Path.Combine(AppSettings.LogsFolder, $"imap_backup_{DateTime.Now:yyyy-MM-dd}.log");
                    File.AppendAllText(fileName, line + Environment.NewLine);
                }
            }
            catch { }
        }
    }

    /// <summary>
    /// Static and mutable, so a change is seen everywhere in the process. The 120-second default
    /// matches AppSettings.ImapTimeoutSeconds.
    /// </summary>
    public static class ImapClientSettings
    {
        public static bool AllowInvalidSslCertificates { get; set; } = false;
        public static int TimeoutSeconds { get; set; } = 120;
    }
}
