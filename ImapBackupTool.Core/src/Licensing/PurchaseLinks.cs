/*
 * Holds the upgrade link and prompt texts that export watermarks and upgrade messages share. It
 * also opens the purchase page with the operating system's default handler.
 */
using System.Diagnostics;

namespace ImapBackupTool.Core.Licensing
{
    /// <summary>
    /// Centralised commerce URLs for trial nags and upgrade flows.
    /// </summary>
    public static class PurchaseLinks
    {
        public const string WebsiteUrl = "https://selnoto.com/buy/imap-migrations";
        public const string PurchasePrompt = "Purchase full version at selnoto.com";
        public const string PurchasePromptWithUrl =
            "Purchase full version: https://selnoto.com/buy/imap-migrations";

        public const string SubscribeMessage =
            "Subscribe to get full access";

        /// <summary>
        /// Shell execution lets the operating system choose the browser. Any launch failure is
        /// swallowed, so callers never see an exception from this method.
        /// </summary>
        public static void OpenPurchaseWebsite()
        {
            try
            {
                Process.Start(new ProcessStartInfo(WebsiteUrl) { UseShellExecute = true });
            }
            catch
            {
                // Best effort.
            }
        }
    }
}
