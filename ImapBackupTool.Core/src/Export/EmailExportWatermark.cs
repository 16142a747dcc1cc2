/*
 * Adds a visible free-edition mark to exported mail. HTML gets a faint, rotated, fixed-position
 * overlay placed in front of the existing markup, and plain text gets a bracketed prefix line
 * followed by a blank line. A MIME message is walked recursively so that every HTML and plain text
 * part, however deeply nested in multiparts, is rewritten in place. Standalone HTML documents use
 * the separate style, block and footer accessors instead. The block depends on the free-wm class
 * defined in the style string, so the two must be emitted together.
 */
using ImapBackupTool.Core.Licensing;
using MimeKit;

namespace ImapBackupTool.Core.Export
{
    /// <summary>
    /// Visible export watermarks for the free edition.
    /// </summary>
    public static class EmailExportWatermark
    {
        public const string WatermarkText = "SelnoTo";

        /// <summary>
        /// Inline styles keep the overlay self-contained, since it is prepended to arbitrary
        /// message HTML that has no stylesheet of its own; pointer-events none lets clicks reach
        /// the content underneath.
        /// </summary>
        private const string HtmlOverlay =
            "\r\n<div style=\"position:fixed;top:50%;left:50%;transform:translate(-50%,-50%) rotate(-45deg);\r\n" +
            "font-size:42px;font-weight:normal;color:rgba(110,110,110,0.14);pointer-events:none;\r\n" +
            "z-index:9999;white-space:nowrap;font-family:Helvetica,Arial,sans-serif;text-align:center;\">" +
            WatermarkText + "</div>";

        private const string HtmlWrapperStyle =
            "\r\n  .free-wm   { position: fixed; top: 50%; left: 50%;\r\n" +
            "               transform: translate(-50%, -50%) rotate(-45deg);\r\n" +
            "               font-size: 42px; font-weight: normal; color: rgba(110,110,110,0.14);\r\n" +
            "               pointer-events: none; z-index: 9999; white-space: nowrap;\r\n" +
            "               text-align: center; }\r\n" +
            "  @media print {\r\n" +
            "    .free-wm { position: fixed; }\r\n" +
            "  }\r\n" +
            "  .free-purchase-footer { margin-top: 24px; padding: 12px 16px; background: #f0f4f8;\r\n" +
            "               border-top: 1px solid #e0e6ed; font-size: 12px; color: #5f7a99;\r\n" +
            "               text-align: center; }\r\n" +
            "  .free-purchase-footer a { color: #1e88e5; font-weight: 600; text-decoration: none; }";

        private const string HtmlWrapperBlock = "<div class='free-wm'>" + WatermarkText + "</div>";

        private const string HtmlPurchaseFooter =
            "<div class='free-purchase-footer'>Free edition — " +
            "<a href=\"" + PurchaseLinks.WebsiteUrl + "\">" + PurchaseLinks.PurchasePrompt + "</a></div>";

        public static string GetStandaloneHtmlFooter() => HtmlPurchaseFooter;

        public static string GetStandaloneHtmlStyle() => HtmlWrapperStyle;

        public static string GetStandaloneHtmlBlock() => HtmlWrapperBlock;

        /// <summary>
        /// Null or empty input still returns the overlay, so an empty HTML part ends up marked
        /// rather than left blank.
        /// </summary>
        public static string InjectIntoHtmlBody(string html)
        {
            if (string.IsNullOrEmpty(html))
                return HtmlOverlay;

            return HtmlOverlay + html;
        }

        /// <summary>
        /// The prefix and a blank line are always emitted, so an empty or null part becomes just
        /// the prefix and the line breaks.
        /// </summary>
        public static string InjectIntoPlainText(string text)
        {
            const string prefix = "[SelnoTo - Free Edition]";

            if (string.IsNullOrEmpty(text))
                return prefix + "\r\n\r\n";

            return prefix + "\r\n\r\n" + text;
        }

        public static void ApplyToMimeMessage(MimeMessage message)
        {
            // A null message or a message without a body is left untouched instead of throwing.
            if (message?.Body == null)
                return;

            ApplyToEntity(message.Body);
        }

        /// <summary>
        /// Only TextPart and Multipart are handled; any other entity kind is left as is. Text parts
        /// that are neither HTML nor plain are also unchanged. A text attachment is a TextPart too,
        /// so it gets marked.
        /// </summary>
        private static void ApplyToEntity(MimeEntity entity)
        {
            if (entity is TextPart textPart)
            {
                if (textPart.IsHtml)
                    textPart.Text = InjectIntoHtmlBody(textPart.Text);
                else if (textPart.IsPlain)
                    textPart.Text = InjectIntoPlainText(textPart.Text);
                return;
            }

            if (entity is Multipart multipart)
            {
                foreach (var child in multipart)
                    ApplyToEntity(child);
            }
        }
    }
}
