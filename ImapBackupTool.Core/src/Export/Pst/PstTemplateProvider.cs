/*
 * Writes a fresh copy of an empty Unicode PST template to a path; OstTemplateProvider builds on it
 * for OST files. The template is read from an embedded resource first, and otherwise from Assets
 * under the application base directory.
 */
using System;
using System.IO;

namespace ImapBackupTool.Core.Export.Pst
{
    /// <summary>
    /// Copies the empty Unicode PST template (embedded resource or Assets\EmptyUnicode.pst).
    /// </summary>
    internal static class PstTemplateProvider
    {
        private const string EmbeddedResourceName = "ImapBackupTool.Core.Assets.EmptyUnicode.pst";
        private const string AssetFileName = "EmptyUnicode.pst";

        public static void CopyTemplateTo(string destinationPath)
        {
            if (string.IsNullOrWhiteSpace(destinationPath))
                throw new ArgumentException("Destination path is required.", nameof(destinationPath));

            // Parent folders are created first. A bare file name such as "a.pst" has no directory,
            // so this step is skipped.
            var dir = Path.GetDirectoryName(destinationPath);
            if (!string.IsNullOrEmpty(dir))
                Directory.CreateDirectory(dir);

            // Any existing file is deleted, so every copy starts from the empty template.
            if (File.Exists(destinationPath))
                File.Delete(destinationPath);

            using (var source = OpenTemplateStream())
            using (var target = File.Create(destinationPath))
            {
                source.CopyTo(target);
            }
        }

        private static Stream OpenTemplateStream()
        {
            var assembly = typeof(PstTemplateProvider).Assembly;
            // The embedded resource takes precedence over the file on disk. If neither exists, the
            // copy fails with InvalidOperationException after any old file was deleted and before
            // the destination is created.
            var resourceStream = assembly.GetManifestResourceStream(EmbeddedResourceName);
            if (resourceStream != null)
                return resourceStream;

            var baseDir = AppDomain.CurrentDomain.BaseDirectory;
            var assetPath = Path.Combine(baseDir, "Assets", AssetFileName);
            if (File.Exists(assetPath))
                return File.OpenRead(assetPath);

            throw new InvalidOperationException(
                "PST template is missing. Rebuild the solution or run Tools/PstTemplateGen to create Assets/EmptyUnicode.pst.");
        }
    }
}
