/*
 * Converts one EML message into a PST note in a given folder, for both PST and OST export. The
 * byte overload parses the EML with MimeKit and passes the parsed message and the raw bytes to the
 * main overload. That overload tries a full write and, if it throws, a second write without
 * attachments. Each write sets the note's subject, dates, body, sender, recipients, raw headers,
 * message id and, optionally, attachments, then saves the note, adds it to the folder and saves
 * the folder. Failures are logged and returned as false rather than thrown.
 */
using System;
using System.IO;
using System.Linq;
using ImapBackupTool.Common.Helpers;
using MimeKit;
using PSTFileFormat;

namespace ImapBackupTool.Core.Export.Pst
{
    internal static class PstMimeMessageMapper
    {
        public static bool WriteToFolder(PSTFile file, PSTFolder folder, byte[] emlBytes)
        {
            // Null or empty input returns false without logging.
            if (emlBytes == null || emlBytes.Length == 0) return false;

            MimeMessage mail;
            try
            {
                using (var ms = new MemoryStream(emlBytes))
                    mail = MimeMessage.Load(ms);
            }
            catch (Exception ex)
            {
                // EML that cannot be parsed is logged and returns false, with no write attempted.
                AppLogger.Warning("PST/OST export: invalid EML skipped.", ex);
                return false;
            }

            return WriteToFolder(file, folder, mail, emlBytes);
        }

        /// <summary>
        /// Writes a message to the PST folder. Attachments are decoded in memory only (no temp files).
        /// If a message with attachments fails, retries once without attachments.
        /// </summary>
        public static bool WriteToFolder(
            PSTFile file,
            PSTFolder folder,
            MimeMessage mime,
            byte[] rawEmlBytes = null)
        {
            if (mime == null) return false;

            // On failure the note is built again from scratch without attachments. For a message
            // that has no attachments, the retry repeats the same write.
            if (TryWriteToFolderCore(file, folder, mime, rawEmlBytes, includeAttachments: true))
                return true;

            AppLogger.Warning("PST/OST export: retrying without attachments.");
            return TryWriteToFolderCore(file, folder, mime, rawEmlBytes, includeAttachments: false);
        }

        private static bool TryWriteToFolderCore(
            PSTFile file,
            PSTFolder folder,
            MimeMessage mime,
            byte[] rawEmlBytes,
            bool includeAttachments)
        {
            try
            {
                WriteToFolderCore(file, folder, mime, rawEmlBytes, includeAttachments);
                return true;
            }
            catch (Exception ex)
            {
                AppLogger.Warning(includeAttachments
                    ? "PST/OST export: message write failed."
                    : "PST/OST export: message write failed (no attachments).", ex);
                return false;
            }
        }

        private static void WriteToFolderCore(
            PSTFile file,
            PSTFolder folder,
            MimeMessage mime,
            byte[] rawEmlBytes,
            bool includeAttachments)
        {
            // Creates a note tied to the folder's node id. The properties below are set before the
            // note is saved and added to the folder at the end.
            var note = Note.CreateNewNote(file, folder.NodeID);
            note.MessageClass = "IPM.Note";
            note.Subject = mime.Subject ?? string.Empty;
            note.InternetCodepage = 65001; // UTF-8
            // Notes are flagged as already read and unmodified.
            note.MessageFlags = MessageFlags.MFRead | MessageFlags.MFUnmodified;

            var sent = mime.Date.UtcDateTime;
            // Missing or implausible dates fall back to the current time, so a year before 1980
            // becomes now. The same value fills the delivery, submit and creation times.
            if (sent == DateTime.MinValue || sent.Year < 1980)
                sent = DateTime.UtcNow;
            note.MessageDeliveryTime = sent;
            note.ClientSubmitTime = sent;
            note.CreationTime = sent;
            // Last modification is the export time, not the message date.
            note.LastModificationTime = DateTime.UtcNow;

            ApplyBody(note, mime);
            ApplySender(note, mime);
            ApplyRecipients(note, mime);
            // Headers come from the raw bytes, so they are left out when the MimeMessage overload
            // is called without them.
            ApplyTransportHeaders(note, rawEmlBytes);

            // The message id is stored only when MimeKit found one.
            if (!string.IsNullOrWhiteSpace(mime.MessageId))
                note.PC.SetStringProperty(PropertyID.PidTagInternetMessageId, mime.MessageId);
            if (includeAttachments)
                ApplyAttachments(note, mime, file);

            // Any exception from these saves is caught by TryWriteToFolderCore, which turns it
            // into false or into the retry without attachments.
            note.SaveChanges();
            folder.AddMessage(note);
            folder.SaveChanges();
        }

        private static void ApplyTransportHeaders(Note note, byte[] rawEmlBytes)
        {
            // Decodes the whole EML as UTF-8 and keeps only the text before the first blank line,
            // trying CRLF line endings before bare LF. When no blank line is found, or it sits at
            // position 0, the whole text is stored. Any error here is ignored so the note is still
            // written.
            if (rawEmlBytes == null || rawEmlBytes.Length == 0) return;
            try
            {
                var text = System.Text.Encoding.UTF8.GetString(rawEmlBytes);
                var headerEnd = text.IndexOf("\r\n\r\n", StringComparison.Ordinal);
                if (headerEnd < 0)
                    headerEnd = text.IndexOf("\n\n", StringComparison.Ordinal);
                if (headerEnd > 0)
                    text = text.Substring(0, headerEnd);
                if (text.Length > 0)
                    note.PC.SetStringProperty(PropertyID.PidTagTransportMessageHeaders, text);
            }
            catch { /* optional */ }
        }

        private static void ApplyAttachments(Note note, MimeMessage mime, PSTFile file)
        {
            // Parts come from EmailAttachmentHelper; when there are none, no attachment table is
            // created.
            var parts = EmailAttachmentHelper.CollectParts(mime);
            if (parts.Count == 0) return;

            note.CreateAttachmentTableIfNotExist();
            // Rendering positions count only attachments that are actually added: 0, 1, 2 and so
            // on.
            var renderOrder = 0;

            foreach (var part in parts)
            {
                byte[] data;
                try
                {
                    using (var ms = new MemoryStream())
                    {
                        part.Content.DecodeTo(ms);
                        data = ms.ToArray();
                    }
                }
                catch
                {
                    // A part that fails to decode is dropped, and the remaining parts still
                    // attach.
                    continue;
                }

                // Parts with empty content are skipped as well.
                if (data == null || data.Length == 0) continue;

                // The name falls back from the part's file name to the content-type name, then to
                // "attachment".
                var fileName = part.FileName ?? part.ContentType?.Name ?? "attachment";
                var attachment = AttachmentObject.CreateNewAttachmentObject(file, note.SubnodeBTree);
                attachment.PC.SetInt32Property(PropertyID.PidTagAttachMethod, 1); // ATTACH_BY_VALUE
                attachment.PC.SetStringProperty(PropertyID.PidTagAttachFilename, fileName);
                attachment.PC.SetStringProperty(PropertyID.PidTagAttachLongFilename, fileName);
                attachment.PC.SetStringProperty(PropertyID.PidTagDisplayName, fileName);
                if (!string.IsNullOrEmpty(part.ContentType?.MimeType))
                    attachment.PC.SetStringProperty(PropertyID.PidTagAttachMimeTag, part.ContentType.MimeType);
                attachment.PC.SetBytesProperty(PropertyID.PidTagAttachDataBinary, data);
                attachment.PC.SetInt32Property(PropertyID.PidTagAttachSize, data.Length);
                attachment.PC.SetInt32Property(PropertyID.PidTagRenderingPosition, renderOrder++);
                // Each attachment is saved into the note's subnode tree before being linked to the
                // note.
                attachment.SaveChanges(note.SubnodeBTree);
                note.AddAttachment(attachment);
            }
        }

        private static void ApplyBody(Note note, MimeMessage mime)
        {
            var textBody = mime.TextBody;
            var htmlBody = mime.HtmlBody;

            // When only HTML exists, the plain body is derived by stripping tags. The HTML itself
            // is stored separately as UTF-8 bytes.
            if (string.IsNullOrWhiteSpace(textBody) && !string.IsNullOrWhiteSpace(htmlBody))
                textBody = HtmlToPlain(htmlBody);

            note.Body = textBody ?? string.Empty;

            if (!string.IsNullOrWhiteSpace(htmlBody))
            {
                var htmlBytes = System.Text.Encoding.UTF8.GetBytes(htmlBody);
                note.PC.SetBytesProperty(PropertyID.PidTagHtml, htmlBytes);
            }
        }

        private static void ApplySender(Note note, MimeMessage mime)
        {
            if (mime.From == null) return;
            var addr = mime.From.Mailboxes.FirstOrDefault();
            if (addr == null) return;

            // Only the first From mailbox is used. A blank name falls back to the address for both
            // the sender and sent-representing fields.
            var displayName = string.IsNullOrWhiteSpace(addr.Name) ? addr.Address : addr.Name;
            var email = addr.Address ?? string.Empty;

            note.SenderName = displayName;
            note.SenderEmailAddress = email;
            note.SenderAddressType = "SMTP";
            note.SentRepresentingName = displayName;
            note.SentRepresentingEmailAddress = email;
            note.SentRepresentingAddressType = "SMTP";
        }

        private static void ApplyRecipients(Note note, MimeMessage mime)
        {
            // Rows are added To first, then Cc, then Bcc, so row ids follow that order.
            AddMailboxes(note, mime.To, RecipientType.TO);
            AddMailboxes(note, mime.Cc, RecipientType.CC);
            AddMailboxes(note, mime.Bcc, RecipientType.BCC);
        }

        private static void AddMailboxes(Note note, InternetAddressList list, RecipientType type)
        {
            if (list == null || list.Count == 0) return;
            foreach (var mb in list.Mailboxes)
            {
                var displayName = string.IsNullOrWhiteSpace(mb.Name) ? mb.Address : mb.Name;
                AddRecipientRow(note, displayName, mb.Address ?? string.Empty, type);
            }
        }

        private static void AddRecipientRow(Note note, string displayName, string emailAddress, RecipientType recipientType)
        {
            // Recipients without an address are skipped, so they do not appear in DisplayTo
            // either.
            if (string.IsNullOrWhiteSpace(emailAddress)) return;

            note.CreateRecipientsTableIfNotExist();
            var recips = note.RecipientsTable;
            // Row ids are one-based and taken from the current count: the first recipient gets 1
            // and the third gets 3. The same id is written to PidTagLtpRowId below.
            var nextRowID = (uint)(recips.RowCount + 1);
            var rowIndex = recips.AddRow(nextRowID);

            recips.SetStringProperty(rowIndex, PropertyID.PidTagDisplayName, displayName);
            recips.SetStringProperty(rowIndex, PropertyID.PidTagAddressType, "SMTP");
            recips.SetStringProperty(rowIndex, PropertyID.PidTagEmailAddress, emailAddress);
            // Each row gets a random search key.
            recips.SetBytesProperty(rowIndex, PropertyID.PidTagSearchKey, Guid.NewGuid().ToByteArray());
            recips.SetInt32Property(rowIndex, PropertyID.PidTagRecipientType, (int)recipientType);
            recips.SetInt32Property(rowIndex, PropertyID.PidTagObjectType, (int)MAPIObjectType.MAPI_MAILUSER);
            recips.SetInt32Property(rowIndex, PropertyID.PidTagDisplayType, 0);
            recips.SetStringProperty(rowIndex, PropertyID.PidTagRecipientDisplayName, displayName);
            const int recipientSendable = 1;
            recips.SetInt32Property(rowIndex, PropertyID.PidTagRecipientFlags, recipientSendable);
            recips.SetInt32Property(rowIndex, PropertyID.PidTagRecipientTrackStatus, 0);
            // One entry id serves as both the entry id and the recipient entry id.
            var entryId = RecipientEntryID.GetEntryID(displayName, emailAddress).GetBytes();
            recips.SetBytesProperty(rowIndex, PropertyID.PidTagEntryId, entryId);
            recips.SetBytesProperty(rowIndex, PropertyID.PidTagRecipientEntryId, entryId);
            recips.SetInt32Property(rowIndex, PropertyID.PidTagLtpRowId, (int)nextRowID);
            // The row version is a unique id allocated from the file header.
            recips.SetInt32Property(rowIndex, PropertyID.PidTagLtpRowVer, (int)note.File.Header.AllocateNextUniqueID());

            AppendDisplayTo(note, displayName, recipientType);
        }

        private static void AppendDisplayTo(Note note, string displayName, RecipientType type)
        {
            if (type == RecipientType.BCC) return; // BCC hidden from display lists
            // Names are joined with "; ", so To "Sales" followed by Cc "Support" gives "Sales;
            // Support".
            if (string.IsNullOrWhiteSpace(note.DisplayTo))
                note.DisplayTo = displayName;
            else
                note.DisplayTo = $"{note.DisplayTo}; {displayName}";
        }

        private static string HtmlToPlain(string html)
        {
            // Drops everything from '<' to '>' and keeps the rest, so "<p>Hi</p>" gives "Hi".
            if (string.IsNullOrEmpty(html)) return string.Empty;
            // Strip tags.
            var sb = new System.Text.StringBuilder(html.Length);
            var inTag = false;
            foreach (var c in html)
            {
                if (c == '<') { inTag = true; continue; }
                if (c == '>') { inTag = false; continue; }
                if (!inTag) sb.Append(c);
            }
            return sb.ToString();
        }
    }
}
