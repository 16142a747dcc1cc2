using ImapBackupTool.Core.Export.Ost;

namespace ImapBackupTool.Core.Export.Pst
{
    /// <summary>
    /// The PST twin of <see cref="OstExportWriter"/>: the same writer on the PST template.
    /// </summary>
    internal static class PstExportWriter
    {
        public static OstExportWriter Open(string pstPath) => OstExportWriter.Open(pstPath, PstTemplateProvider.CopyTemplateTo);
    }
}
