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

                // Both header CRCs cover the patched bytes: the partial CRC (stored at 4) the 471
                // bytes from offset 8, the full CRC (stored at 524) the 516 bytes from offset 8.
                var header = new byte[516];
                stream.Position = 8;
                stream.Read(header, 0, header.Length);
                stream.Position = 4;
                stream.Write(BitConverter.GetBytes(ComputeCrc(header, 471)), 0, 4);
                stream.Position = 524;
                stream.Write(BitConverter.GetBytes(ComputeCrc(header, 516)), 0, 4);
            }
        }

        /// <summary>The PST format's CRC-32 (reflected polynomial 0xEDB88320, starting at 0, no final XOR).</summary>
        private static uint ComputeCrc(byte[] data, int length)
        {
            uint crc = 0;
            for (var i = 0; i < length; i++)
            {
                crc ^= data[i];
                for (var bit = 0; bit < 8; bit++)
                    crc = (crc & 1) != 0 ? (crc >> 1) ^ 0xEDB88320 : crc >> 1;
            }
            return crc;
        }
    }
}
