/*
 * Opens the help and website pages in whatever the system has registered for URLs. A failed launch
 * is logged as a warning through AppLogger and returned as false instead of throwing.
 */
using System;
using System.Diagnostics;

namespace ImapBackupTool.Common.Helpers
{
    public static class AppLinks
    {
        public const string WebsiteUrl = "https://selnoto.com/software/imap-migrations";
        public const string HelpUrl = "https://selnoto.com/help";

        public static bool OpenHelp() => OpenUrl(HelpUrl);

        public static bool OpenWebsite() => OpenUrl(WebsiteUrl);

        public static bool OpenUrl(string url)
        {
            try
            {
                // UseShellExecute = true hands the string to the shell so its registered handler
                // opens it; without it Process.Start would try to run the URL as an executable.
                Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
                return true;
            }
            catch (Exception ex)
            {
                AppLogger.Warning("Failed to open URL: " + url, ex);
                return false;
            }
        }
    }
}
