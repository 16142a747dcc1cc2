/*
 * Stand-in for the PST file library (see PSTFile.cs): a folder with child folders and the messages
 * committed to it by SaveChanges.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace PSTFileFormat
{
    /// <summary>
    /// Keeps a folder's child folders and messages in memory; notes queued by AddMessage join the
    /// listed messages only when SaveChanges runs, and WriteListing prints an indented text tree.
    /// </summary>
    public enum FolderItemTypeName { ContractedForm }

    public sealed class PSTFolder
    {
        private readonly PSTFile _file;
        private readonly string _displayName;
        private readonly List<PSTFolder> _children = new List<PSTFolder>();
        private readonly List<Note> _pending = new List<Note>();
        private readonly List<Note> _messages = new List<Note>();

        internal PSTFolder(PSTFile file, string displayName, uint nodeId)
        {
            _file = file;
            _displayName = displayName;
            NodeID = nodeId;
        }

        public uint NodeID { get; }

        public PSTFolder FindChildFolder(string name)
            => _children.Find(child => string.Equals(child._displayName, name, StringComparison.OrdinalIgnoreCase));

        public PSTFolder CreateChildFolder(string name, FolderItemTypeName itemType)
        {
            var child = new PSTFolder(_file, name, _file.Header.AllocateNextUniqueID());
            _children.Add(child);
            return child;
        }

        public void AddMessage(Note note)
        {
            if (note.FolderNodeID != NodeID || !note.IsSaved)
                throw new InvalidOperationException("Only a saved message created for this folder can be added.");
            _pending.Add(note);
        }

        public void SaveChanges()
        {
            _messages.AddRange(_pending);
            _pending.Clear();
        }

        internal void WriteListing(StringBuilder text, string indent)
        {
            text.Append(indent).Append("Folder: ").AppendLine(_displayName);
            for (int i = 0; i < _messages.Count; i++)
                _messages[i].WriteListing(text, indent + "  ", i + 1);
            foreach (var child in _children)
                child.WriteListing(text, indent + "  ");
        }
    }
}
