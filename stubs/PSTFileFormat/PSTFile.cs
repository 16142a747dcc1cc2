/*
 * Stand-in for the PST file library, which no package registry serves (the README names it). It
 * reads the real 564-byte Unicode header of the template it is given ("!BDN" at 0, client magic
 * "SM" for PST or "SO" for OST at 8, format version at 10), refuses it when either header CRC
 * (partial at 4, full at 524) does not match, and, when changes are saved, writes that header back
 * followed by a plain UTF-8 listing of every folder and message with its properties, recipients
 * and attachments, so an exported file can be checked by reading it. It builds no real PST node
 * or block structure and does not read back a listing it wrote.
 */
using System;
using System.IO;
using System.Text;

namespace PSTFileFormat
{
    public enum WriterCompatibilityMode { Ansi, UnicodeStandardVer2010 }

    public sealed class PSTFile
    {
        internal const int HeaderLength = 564;
        private readonly FileStream _stream;
        private readonly byte[] _header = new byte[HeaderLength];
        private bool _saving;

        public PSTFile(string path, FileAccess access, WriterCompatibilityMode writerCompatibilityMode)
        {
            _stream = new FileStream(path, FileMode.Open, access, FileShare.Read);
            if (_stream.Read(_header, 0, HeaderLength) != HeaderLength || Encoding.ASCII.GetString(_header, 0, 4) != "!BDN")
            {
                _stream.Dispose();
                throw new InvalidDataException("Not a PST or OST file: " + path);
            }
            if (BitConverter.ToUInt32(_header, 4) != Crc(471) || BitConverter.ToUInt32(_header, 524) != Crc(516))
            {
                _stream.Dispose();
                throw new InvalidDataException("The header CRC does not match: " + path);
            }
            WriterCompatibilityMode = writerCompatibilityMode;
            TopOfPersonalFolders = new PSTFolder(this, "Top of Personal Folders", Header.AllocateNextUniqueID());
        }

        public WriterCompatibilityMode WriterCompatibilityMode { get; }
        public PSTHeader Header { get; } = new PSTHeader();
        public PSTFolder TopOfPersonalFolders { get; }
        private string ClientMagic => Encoding.ASCII.GetString(_header, 8, 2);
        private int Version => BitConverter.ToUInt16(_header, 10);

        /// <summary>Format version 23 and above is Unicode; older files are ANSI.</summary>
        public static WriterCompatibilityMode AutoDetectPSTWriter(PSTFile file)
            => file.Version >= 23 ? WriterCompatibilityMode.UnicodeStandardVer2010 : WriterCompatibilityMode.Ansi;

        public void BeginSavingChanges() => _saving = true;

        /// <summary>Rewrites the file as the header followed by the listing of what was saved.</summary>
        public void EndSavingChanges()
        {
            if (!_saving) return;
            _saving = false;
            var text = new StringBuilder();
            text.Append("Listing; client ").Append(ClientMagic).Append(", version ").Append(Version)
                .Append(", writer ").Append(WriterCompatibilityMode).AppendLine();
            TopOfPersonalFolders.WriteListing(text, string.Empty);
            var bytes = Encoding.UTF8.GetBytes(text.ToString());
            _stream.SetLength(HeaderLength);
            _stream.Position = HeaderLength;
            _stream.Write(bytes, 0, bytes.Length);
            _stream.Flush();
        }

        public void CloseFile() => _stream.Dispose();

        /// <summary>CRC-32 (reflected 0xEDB88320, starting at 0, no final XOR) of the header bytes from offset 8.</summary>
        private uint Crc(int length)
        {
            uint crc = 0;
            for (var i = 8; i < 8 + length; i++)
            {
                crc ^= _header[i];
                for (var bit = 0; bit < 8; bit++)
                    crc = (crc & 1) != 0 ? (crc >> 1) ^ 0xEDB88320 : crc >> 1;
            }
            return crc;
        }
    }

    public sealed class PSTHeader
    {
        private uint _nextUniqueId;
        public uint AllocateNextUniqueID() => ++_nextUniqueId;
    }
}
