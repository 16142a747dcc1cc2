/*
 * Pulls decoded attachment and inline-resource bytes out of a MimeKit message so that HTML or PDF
 * exports can carry them as base64 data URIs. CollectEmbedded gathers candidate leaf parts through
 * CollectParts and decodes each one. It gives each a sanitised file name that is unique within the
 * message, strips angle brackets from its Content-ID and decides whether it is inline.
 * RewriteInlineContentIds then swaps cid: references in the HTML body for data URIs, and
 * BuildHtmlAttachmentSection lists the remaining parts as download links. A part over the
 * per-attachment cap yields an empty data URI, which both consumers treat as not embeddable.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;
using MimeKit;

namespace ImapBackupTool.Core.Export
{
    /// <summary>
    /// Binary attachment content embedded in HTML/PDF exports as data URIs.
    /// </summary>
    public sealed class EmbeddedEmailAttachment
    {
        public string FileName { get; set; }
        public string ContentId { get; set; }
        public bool IsInline { get; set; }
        public string MimeType { get; set; }
        public byte[] Data { get; set; }
        public long SizeBytes { get; set; }

        /// <summary>
        /// Computed on every read, so each access re-encodes the whole byte array; it is empty when
        /// Data is null, empty or over the size cap.
        /// </summary>
        public string DataUri => EmailAttachmentHelper.ToDataUri(Data, MimeType);
    }

    internal static class EmailAttachmentHelper
    {
        /// <summary>
        /// 15 MiB, i.e. 15,728,640 bytes; larger parts are still collected and listed, but
        /// ToDataUri returns empty for them.
        /// </summary>
        private const int MaxEmbedBytesPerAttachment = 15 * 1024 * 1024;

        public static List<EmbeddedEmailAttachment> CollectEmbedded(MimeMessage message)
        {
            if (message == null)
                return new List<EmbeddedEmailAttachment>();

            var parts = CollectParts(message);
            if (parts.Count == 0)
                return new List<EmbeddedEmailAttachment>(0);

            // Compared case-insensitively, so after Photo.jpg a second part named photo.JPG
            // becomes photo_2.JPG.
            var used = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var result = new List<EmbeddedEmailAttachment>(parts.Count);

            foreach (var part in parts)
            {
                byte[] bytes;
                // A part that cannot be decoded, including one whose Content is null, is dropped
                // from the result rather than failing the whole export.
                try
                {
                    using (var ms = new MemoryStream())
                    {
                        part.Content.DecodeTo(ms);
                        bytes = ms.ToArray();
                    }
                }
                catch
                {
                    continue;
                }

                // Parts that decode to zero bytes are omitted entirely, so they never appear in
                // the attachment list.
                if (bytes == null || bytes.Length == 0)
                    continue;

                string fileName = part.FileName ?? part.ContentType?.Name ?? "attachment";
                fileName = MakeUniqueFileName(SanitiseFileName(fileName), used);
                used.Add(fileName);

                string contentId = part.ContentId;
                // Trim removes every angle bracket at both ends, so <img1@host> becomes img1@host,
                // the form that follows cid: in HTML references.
                if (!string.IsNullOrEmpty(contentId) && contentId.StartsWith("<"))
                    contentId = contentId.Trim('<', '>');

                string mime = part.ContentType?.MimeType ?? "application/octet-stream";
                // A Content-ID makes a part inline unless its disposition says attachment.
                bool isInline = (!string.IsNullOrEmpty(contentId) &&
                                 !string.Equals(part.ContentDisposition?.Disposition, "attachment", StringComparison.OrdinalIgnoreCase)) ||
                                string.Equals(part.ContentDisposition?.Disposition, "inline", StringComparison.OrdinalIgnoreCase);

                // SizeBytes is the decoded length, not the encoded transfer size, and is what
                // FormatSize later displays.
                result.Add(new EmbeddedEmailAttachment
                {
                    FileName = fileName,
                    ContentId = contentId,
                    IsInline = isInline,
                    MimeType = mime,
                    Data = bytes,
                    SizeBytes = bytes.LongLength
                });
            }

            return result;
        }

        /// <summary>
        /// Builds a data: URI, or empty string when the file exceeds per-attachment size limits.
        /// </summary>
        public static string ToDataUri(byte[] data, string mimeType)
        {
            if (data == null || data.Length == 0)
                return string.Empty;

            // The comparison is strictly greater, so a part of exactly 15 MiB still embeds.
            if (data.Length > MaxEmbedBytesPerAttachment)
                return string.Empty;

            // A blank or whitespace MIME type falls back to application/octet-stream.
            string mime = string.IsNullOrWhiteSpace(mimeType) ? "application/octet-stream" : mimeType;
            return "data:" + mime + ";base64," + Convert.ToBase64String(data);
        }

        /// <summary>
        /// Each attachment that has a Content-ID and an embeddable data URI replaces every
        /// case-insensitive occurrence of cid: plus its ID, one attachment after another.
        /// Attachments without an ID, or too large to embed, leave their references unchanged.
        /// </summary>
        public static string RewriteInlineContentIds(string htmlBody, IReadOnlyList<EmbeddedEmailAttachment> attachments)
        {
            if (string.IsNullOrEmpty(htmlBody) || attachments == null || attachments.Count == 0)
                return htmlBody;

            string result = htmlBody;
            foreach (var attachment in attachments)
            {
                if (string.IsNullOrEmpty(attachment.ContentId))
                    continue;

                string dataUri = attachment.DataUri;
                if (string.IsNullOrEmpty(dataUri))
                    continue;

                result = ReplaceIgnoreCase(result, "cid:" + attachment.ContentId, dataUri);
            }

            return result;
        }

        /// <summary>
        /// Inline parts that have a Content-ID are left out, because RewriteInlineContentIds places
        /// them in the body. Every other part gets a download link, or a text note when its data
        /// URI is empty. An inline part without a Content-ID is still listed here.
        /// </summary>
        public static string BuildHtmlAttachmentSection(IReadOnlyList<EmbeddedEmailAttachment> attachments)
        {
            if (attachments == null || attachments.Count == 0)
                return string.Empty;

            var sb = new StringBuilder();
            sb.Append("<div class='attachments' style='margin-top:16px;padding:12px 16px;background:#f8fafc;border:1px solid #e0e6ed;border-radius:6px;'>");
            sb.Append("<div style='font-weight:bold;color:#1a2e45;margin-bottom:8px;'>Attachments</div><ul style='margin:0;padding-left:20px;'>");

            foreach (var attachment in attachments)
            {
                if (attachment.IsInline && !string.IsNullOrEmpty(attachment.ContentId))
                    continue;

                // The file name is HTML-encoded both for the visible text and for the download
                // attribute value.
                string name = WebUtility.HtmlEncode(attachment.FileName ?? "attachment");
                // A size of zero omits the size note entirely.
                string sizeNote = attachment.SizeBytes > 0
                    ? " (" + FormatSize(attachment.SizeBytes) + ")"
                    : string.Empty;
                string uri = attachment.DataUri;

                if (!string.IsNullOrEmpty(uri))
                    sb.Append("<li><a download=\"").Append(WebUtility.HtmlEncode(attachment.FileName ?? "attachment")).Append("\" href=\"")
                      .Append(uri).Append("\">").Append(name).Append("</a>").Append(sizeNote).Append("</li>");
                else
                    sb.Append("<li>").Append(name).Append(sizeNote).Append(" — too large to embed in this file</li>");
            }

            sb.Append("</ul></div>");
            return sb.ToString();
        }

        /// <summary>
        /// BodyParts walks the leaf parts of the tree, while Attachments yields parts marked as
        /// attachments. The seen set stops a part reached both ways from being listed twice, and
        /// tree order comes first. Entries from Attachments bypass IsExportablePart, and entities
        /// that are not MimePart are skipped in both loops.
        /// </summary>
        public static List<MimePart> CollectParts(MimeMessage message)
        {
            var ordered = new List<MimePart>();
            var seen = new HashSet<object>();

            foreach (var bodyPart in message.BodyParts)
            {
                if (!(bodyPart is MimePart part))
                    continue;

                if (!IsExportablePart(part, message))
                    continue;

                if (seen.Add(part))
                    ordered.Add(part);
            }

            foreach (var attachment in message.Attachments)
            {
                if (!(attachment is MimePart part))
                    continue;

                if (seen.Add(part))
                    ordered.Add(part);
            }

            return ordered;
        }

        /// <summary>
        /// Rejects multipart containers and the message's single-part body. Plain text passes only
        /// with an attachment disposition or a Content-ID, and HTML passes only with a Content-ID
        /// or an attachment disposition; any other type, such as an image or PDF, passes. In a
        /// multipart message, the text alternatives are excluded by these text rules rather than by
        /// the body check.
        /// </summary>
        private static bool IsExportablePart(MimePart part, MimeMessage message)
        {
            if (part == null)
                return false;

            string mime = part.ContentType?.MimeType ?? string.Empty;
            if (mime.StartsWith("multipart/", StringComparison.OrdinalIgnoreCase))
                return false;

            if (ReferenceEquals(part, message.Body))
                return false;

            if (string.Equals(mime, "text/plain", StringComparison.OrdinalIgnoreCase))
            {
                bool isAttachment = string.Equals(part.ContentDisposition?.Disposition, "attachment",
                    StringComparison.OrdinalIgnoreCase) || part.ContentId != null;
                if (!isAttachment)
                    return false;
            }

            if (string.Equals(mime, "text/html", StringComparison.OrdinalIgnoreCase) && part.ContentId == null)
            {
                bool isAttachment = string.Equals(part.ContentDisposition?.Disposition, "attachment",
                    StringComparison.OrdinalIgnoreCase);
                if (!isAttachment)
                    return false;
            }

            return true;
        }

        /// <summary>
        /// If report.pdf is taken, the name tries report_2.pdf, then report_3.pdf and so on. After
        /// 9998 candidates it falls back to eight hex characters of a new GUID. A name like .pdf
        /// has an empty stem, so it becomes attachment_2.pdf.
        /// </summary>
        private static string MakeUniqueFileName(string baseName, HashSet<string> used)
        {
            if (!used.Contains(baseName))
                return baseName;

            string ext = Path.GetExtension(baseName);
            string stem = Path.GetFileNameWithoutExtension(baseName);
            if (string.IsNullOrEmpty(stem))
                stem = "attachment";

            for (int i = 2; i < 10000; i++)
            {
                string candidate = stem + "_" + i + ext;
                if (!used.Contains(candidate))
                    return candidate;
            }

            return stem + "_" + Guid.NewGuid().ToString("N").Substring(0, 8) + ext;
        }

        /// <summary>
        /// Every character that is invalid in file names on the current platform becomes an
        /// underscore. Surrounding whitespace and trailing dots are then removed, so a name such as
        /// ... ends up empty and becomes attachment.
        /// </summary>
        private static string SanitiseFileName(string name)
        {
            if (string.IsNullOrWhiteSpace(name))
                return "attachment";

            foreach (char c in Path.GetInvalidFileNameChars())
                name = name.Replace(c, '_');

            name = name.Trim().TrimEnd('.');
            return name.Length == 0 ? "attachment" : name;
        }

        /// <summary>
        /// Makes a single left-to-right pass and resumes searching after each match, so the
        /// inserted text is never searched again; with oldValue cid:a, the text CID:A and cid:a
        /// becomes two replacements.
        /// </summary>
        private static string ReplaceIgnoreCase(string text, string oldValue, string newValue)
        {
            if (string.IsNullOrEmpty(text) || string.IsNullOrEmpty(oldValue))
                return text;

            int idx = text.IndexOf(oldValue, StringComparison.OrdinalIgnoreCase);
            if (idx < 0)
                return text;

            var sb = new StringBuilder();
            int start = 0;
            while (idx >= 0)
            {
                sb.Append(text, start, idx - start).Append(newValue);
                start = idx + oldValue.Length;
                idx = text.IndexOf(oldValue, start, StringComparison.OrdinalIgnoreCase);
            }

            return sb.Append(text, start, text.Length - start).ToString();
        }

        /// <summary>
        /// Uses one decimal place that is dropped when zero: 1536 gives 1.5 KB, 1048576 gives 1 MB,
        /// and 1048575 rounds to 1024 KB.
        /// </summary>
        private static string FormatSize(long bytes)
        {
            if (bytes < 1024) return bytes + " B";
            if (bytes < 1024 * 1024) return (bytes / 1024.0).ToString("0.#") + " KB";
            return (bytes / (1024.0 * 1024.0)).ToString("0.#") + " MB";
        }
    }
}
