using System;
using System.IO;
using ImapBackupTool.Core.Export.Pst;

namespace ImapBackupTool.Core.Export.Ost
{
    /// <summary>
    /// Same embedded empty Unicode template as PST, with ASCII "SO" as the client magic in the header
    /// so the file is treated as OST.
    /// </summary>
    internal static class OstTemplateProvider
    {
        public static void CopyTemplateTo(string destinationPath)
        {
            if (string.IsNullOrWhiteSpace(destinationPath))
                throw new ArgumentException("Destination path is required.", nameof(destinationPath));

            PstTemplateProvider.CopyTemplateTo(destinationPath);
            PatchHeaderAsOst(destinationPath);
        }

        private static void PatchHeaderAsOst(string path)
        {
            using (var stream = new FileStream(path, FileMode.Open, FileAccess.ReadWrite, FileShare.None))
            {
                stream.Position = 8;
                stream.Write(System.Text.Encoding.ASCII.GetBytes("SO"), 0, 2);
                // Client version.
                stream.Position = 12;
                var value = BitConverter.GetBytes((ushort)12);
                stream.Write(value, 0, 2);
            }
        }
    }
}
