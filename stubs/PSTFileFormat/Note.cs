/*
 * Stand-in for the PST file library (see PSTFile.cs): a message, its property context, its
 * recipients table and its attachments, each written to the file's listing by name.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Runtime.CompilerServices;
using System.Text;

namespace PSTFileFormat
{
    public enum PropertyID
    {
        PidTagAddressType, PidTagAttachDataBinary, PidTagAttachFilename, PidTagAttachLongFilename,
        PidTagAttachMethod, PidTagAttachMimeTag, PidTagAttachSize,
        PidTagDisplayName, PidTagDisplayType, PidTagEmailAddress, PidTagEntryId, PidTagHtml,
        PidTagInternetMessageId, PidTagLtpRowId, PidTagLtpRowVer, PidTagObjectType,
        PidTagRecipientDisplayName, PidTagRecipientEntryId, PidTagRecipientFlags,
        PidTagRecipientTrackStatus, PidTagRecipientType, PidTagRenderingPosition, PidTagSearchKey,
        PidTagTransportMessageHeaders
    }

    [Flags]
    public enum MessageFlags { MFRead = 0x1, MFUnmodified = 0x2 }

    public enum RecipientType { TO = 1, CC = 2, BCC = 3 }

    public enum MAPIObjectType { MAPI_MAILUSER = 6 }

    public sealed class PropertyContext
    {
        private readonly SortedDictionary<string, object> _values = new SortedDictionary<string, object>(StringComparer.Ordinal);

        public void SetStringProperty(PropertyID id, string value) => Set(id.ToString(), value);
        public void SetInt32Property(PropertyID id, int value) => Set(id.ToString(), value);
        public void SetBytesProperty(PropertyID id, byte[] value) => Set(id.ToString(), value);

        internal void Set(string name, object value) => _values[name] = value;
        internal object Get(string name) => _values.TryGetValue(name, out var value) ? value : null;

        internal void WriteListing(StringBuilder text, string indent)
        {
            foreach (var entry in _values)
                text.Append(indent).Append(entry.Key).Append(": ").AppendLine(Format(entry.Value));
        }

        private static string Format(object value)
        {
            switch (value)
            {
                case byte[] bytes: return bytes.Length + " bytes";
                case DateTime date: return date.ToString("o", CultureInfo.InvariantCulture);
                case string text: return text.Replace("\r", "\\r").Replace("\n", "\\n");
                default: return Convert.ToString(value, CultureInfo.InvariantCulture);
            }
        }
    }

    public sealed class TableContext
    {
        private readonly List<PropertyContext> _rows = new List<PropertyContext>();

        public int RowCount => _rows.Count;

        public int AddRow(uint rowId)
        {
            _rows.Add(new PropertyContext());
            return _rows.Count - 1;
        }

        public void SetStringProperty(int rowIndex, PropertyID id, string value) => _rows[rowIndex].SetStringProperty(id, value);
        public void SetInt32Property(int rowIndex, PropertyID id, int value) => _rows[rowIndex].SetInt32Property(id, value);
        public void SetBytesProperty(int rowIndex, PropertyID id, byte[] value) => _rows[rowIndex].SetBytesProperty(id, value);

        internal void WriteListing(StringBuilder text, string indent)
        {
            for (int i = 0; i < _rows.Count; i++)
            {
                text.Append(indent).Append("Recipient ").Append(i + 1).AppendLine();
                _rows[i].WriteListing(text, indent + "  ");
            }
        }
    }

    /// <summary>The attachments saved under one message.</summary>
    public sealed class SubnodeBTree
    {
        internal readonly List<AttachmentObject> Saved = new List<AttachmentObject>();
    }

    public sealed class AttachmentObject
    {
        public PropertyContext PC { get; } = new PropertyContext();

        public static AttachmentObject CreateNewAttachmentObject(PSTFile file, SubnodeBTree subnodeBTree) => new AttachmentObject();

        public void SaveChanges(SubnodeBTree subnodeBTree)
        {
            if (!subnodeBTree.Saved.Contains(this)) subnodeBTree.Saved.Add(this);
        }
    }

    public sealed class RecipientEntryID
    {
        private readonly string _displayName;
        private readonly string _emailAddress;

        private RecipientEntryID(string displayName, string emailAddress)
        {
            _displayName = displayName;
            _emailAddress = emailAddress;
        }

        public static RecipientEntryID GetEntryID(string displayName, string emailAddress) => new RecipientEntryID(displayName, emailAddress);

        /// <summary>Four flag bytes, then display name, address type and address as null-ended UTF-16.</summary>
        public byte[] GetBytes()
        {
            var strings = Encoding.Unicode.GetBytes(_displayName + "\0SMTP\0" + _emailAddress + "\0");
            var bytes = new byte[4 + strings.Length];
            Buffer.BlockCopy(strings, 0, bytes, 4, strings.Length);
            return bytes;
        }
    }

    public sealed class Note
    {
        private readonly List<AttachmentObject> _attachments = new List<AttachmentObject>();
        private bool _hasAttachmentTable;

        private Note(PSTFile file, uint folderNodeId)
        {
            File = file;
            FolderNodeID = folderNodeId;
        }

        public static Note CreateNewNote(PSTFile file, uint folderNodeId) => new Note(file, folderNodeId);

        public PSTFile File { get; }
        public PropertyContext PC { get; } = new PropertyContext();
        public SubnodeBTree SubnodeBTree { get; } = new SubnodeBTree();
        public TableContext RecipientsTable { get; private set; }
        internal uint FolderNodeID { get; }
        internal bool IsSaved { get; private set; }

        public string MessageClass { get => (string)Get(); set => Set(value); }
        public string Subject { get => (string)Get(); set => Set(value); }
        public int InternetCodepage { get => (int)(Get() ?? 0); set => Set(value); }
        public MessageFlags MessageFlags { get => (MessageFlags)(Get() ?? 0); set => Set(value); }
        public DateTime MessageDeliveryTime { get => (DateTime)(Get() ?? DateTime.MinValue); set => Set(value); }
        public DateTime ClientSubmitTime { get => (DateTime)(Get() ?? DateTime.MinValue); set => Set(value); }
        public DateTime CreationTime { get => (DateTime)(Get() ?? DateTime.MinValue); set => Set(value); }
        public DateTime LastModificationTime { get => (DateTime)(Get() ?? DateTime.MinValue); set => Set(value); }
        public string Body { get => (string)Get(); set => Set(value); }
        public string SenderName { get => (string)Get(); set => Set(value); }
        public string SenderEmailAddress { get => (string)Get(); set => Set(value); }
        public string SenderAddressType { get => (string)Get(); set => Set(value); }
        public string SentRepresentingName { get => (string)Get(); set => Set(value); }
        public string SentRepresentingEmailAddress { get => (string)Get(); set => Set(value); }
        public string SentRepresentingAddressType { get => (string)Get(); set => Set(value); }
        public string DisplayTo { get => (string)Get(); set => Set(value); }

        public void CreateRecipientsTableIfNotExist() => RecipientsTable = RecipientsTable ?? new TableContext();

        public void CreateAttachmentTableIfNotExist() => _hasAttachmentTable = true;

        public void AddAttachment(AttachmentObject attachment)
        {
            if (!_hasAttachmentTable || !SubnodeBTree.Saved.Contains(attachment))
                throw new InvalidOperationException("Create the attachment table and save the attachment before adding it.");
            _attachments.Add(attachment);
        }

        public void SaveChanges() => IsSaved = true;

        internal void WriteListing(StringBuilder text, string indent, int number)
        {
            text.Append(indent).Append("Message ").Append(number).AppendLine();
            PC.WriteListing(text, indent + "  ");
            RecipientsTable?.WriteListing(text, indent + "  ");
            for (int i = 0; i < _attachments.Count; i++)
            {
                text.Append(indent).Append("  Attachment ").Append(i + 1).AppendLine();
                _attachments[i].PC.WriteListing(text, indent + "    ");
            }
        }

        /// <summary>
        /// Note's own properties are kept in PC under their C# names, such as Subject or Body, not
        /// under a PidTag property ID as in the real library. The listing therefore shows them by
        /// that name, beside the PropertyID entries set directly.
        /// </summary>
        private object Get([CallerMemberName] string name = null) => PC.Get(name);
        private void Set(object value, [CallerMemberName] string name = null) => PC.Set(name, value);
    }
}
