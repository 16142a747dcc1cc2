/*
 * Wraps a PST-format file made from a template copy so messages can be written into folders under
 * its root folder. Open copies the template and opens the file. If the detected writer mode
 * differs, it reopens the file in that mode, then begins saving changes. Folder lookups and AddEml
 * work on that open file. Dispose ends saving and closes the file, so each writer must be disposed
 * once writing is done, as the export services do with using.
 */
using System;
using System.IO;
using ImapBackupTool.Core.Export.Pst;
using PSTFileFormat;

namespace ImapBackupTool.Core.Export.Ost
{
    internal sealed class OstExportWriter : IDisposable
    {
        private readonly PSTFile _file;
        private readonly PSTFolder _root;
        private bool _disposed;

        private OstExportWriter(PSTFile file, PSTFolder root)
        {
            _file = file;
            _root = root;
        }

        /// <summary>
        /// The public overload copies the OST template, which replaces any existing file at the
        /// path.
        /// </summary>
        public static OstExportWriter Open(string ostPath) => Open(ostPath, OstTemplateProvider.CopyTemplateTo);

        /// <summary>
        /// Opens a writer on a fresh copy of the given template; PstExportWriter passes the PST one.
        /// </summary>
        internal static OstExportWriter Open(string ostPath, Action<string> copyTemplateTo)
        {
            copyTemplateTo(ostPath);

            var file = new PSTFile(ostPath, FileAccess.ReadWrite, WriterCompatibilityMode.UnicodeStandardVer2010);

            // Reopen with the writer mode detected from the template.
            var detected = PSTFile.AutoDetectPSTWriter(file);
            // The file is first opened as Unicode 2010. If detection reports another mode, it is
            // closed and reopened in that mode so later writes match the template.
            if (detected != file.WriterCompatibilityMode)
            {
                file.CloseFile();
                file = new PSTFile(ostPath, FileAccess.ReadWrite, detected);
            }

            file.BeginSavingChanges();

            return new OstExportWriter(file, file.TopOfPersonalFolders);
        }

        public PSTFolder GetOrCreateInboxFolder()
        {
            return GetOrCreateFolder("Inbox");
        }

        /// <summary>
        /// The <c>Top_of_Personal_Folders</c> folder (export subtree root).
        /// </summary>
        public PSTFolder RootFolder => _root;

        public PSTFolder GetOrCreateFolder(string displayName)
        {
            // Names are sanitised before lookup, so "Sent/Items" and "Sent_Items" resolve to the
            // same child folder, and a second call returns the folder already created.
            var name = SanitiseFolderName(displayName);
            var existing = _root.FindChildFolder(name);
            if (existing != null)
                return existing;

            return _root.CreateChildFolder(name, FolderItemTypeName.ContractedForm);
        }

        public bool AddEml(PSTFolder folder, byte[] emlBytes)
        {
            return PstMimeMessageMapper.WriteToFolder(_file, folder, emlBytes);
        }

        public void Dispose()
        {
            // Repeat calls do nothing, and CloseFile runs even if ending the save throws.
            if (_disposed) return;
            _disposed = true;
            try
            {
                _file.EndSavingChanges();
            }
            finally
            {
                _file.CloseFile();
            }
        }

        /// <summary>
        /// Blank names become "Folder". Other names are trimmed, have invalid file-name characters
        /// replaced with '_', and are cut to 200 characters; for example "  Work/Clients  " gives
        /// "Work_Clients".
        /// </summary>
        private static string SanitiseFolderName(string name)
        {
            if (string.IsNullOrWhiteSpace(name)) return "Folder";
            var invalid = Path.GetInvalidFileNameChars();
            var result = name.Trim();
            foreach (var c in invalid)
                result = result.Replace(c, '_');
            if (result.Length > 200) result = result.Substring(0, 200);
            return result;
        }
    }
}
