/*
 * Turns an image source into a PdfSharp XImage only when it is a base64 data:image/ URI. Anything
 * else, malformed data, or an image PdfSharp rejects gives null, so callers never see an
 * exception.
 */
using System;
using System.IO;
using PdfSharp.Drawing;

namespace ImapBackupTool.Core.Export
{
    /// <summary>
    /// Loads images for PdfSharp from base64 data: URIs only (size-capped).
    /// </summary>
    internal static class PdfImageLoader
    {
        /// <summary>
        /// The cap applies to decoded bytes, which is 5 MiB.
        /// </summary>
        private const int MaxImageBytes = 5 * 1024 * 1024;

        public static XImage TryLoad(string src)
        {
            if (string.IsNullOrWhiteSpace(src))
                return null;

            src = src.Trim();

            try
            {
                // Exceptions from decoding or from PdfSharp are caught here.
                if (IsPermittedSource(src))
                    return LoadDataUriImage(src);
            }
            catch
            {
                return null;
            }

            return null;
        }

        internal static bool IsPermittedSource(string src)
        {
            return !string.IsNullOrWhiteSpace(src) &&
                   src.TrimStart().StartsWith("data:image/", StringComparison.OrdinalIgnoreCase);
        }

        private static XImage LoadDataUriImage(string dataUri)
        {
            int comma = dataUri.IndexOf(',');
            if (comma < 0)
                return null;

            string header = dataUri.Substring(0, comma);
            if (header.IndexOf("base64", StringComparison.OrdinalIgnoreCase) < 0)
                return null;

            string b64 = dataUri.Substring(comma + 1);
            // A cheap length check before decoding; the exact byte cap is applied after decoding.
            if (b64.Length > MaxImageBytes * 2)
                return null;

            byte[] raw;
            try
            {
                raw = Convert.FromBase64String(b64);
            }
            catch (FormatException)
            {
                return null;
            }

            // Empty data is rejected as well.
            if (raw.Length == 0 || raw.Length > MaxImageBytes)
                return null;

            return XImageFromBytes(raw);
        }

        private static XImage XImageFromBytes(byte[] bytes)
        {
            var ms = new MemoryStream(bytes, writable: false);
            try
            {
                return XImage.FromStream(ms);
            }
            catch
            {
                // The stream is disposed only on failure, and the rethrown exception becomes null
                // in TryLoad.
                ms.Dispose();
                throw;
            }
        }
    }
}
