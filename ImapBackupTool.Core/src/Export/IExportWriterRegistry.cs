/*
 * Looks up the single-message or merged export writer for a given export format.
 */
using ImapBackupTool.Common.Models;

namespace ImapBackupTool.Core.Export
{
    public interface IExportWriterRegistry
    {
        IEmailExportWriter GetWriter(ExportFormat format);
        IMergedEmailExportWriter GetMergedWriter(ExportFormat format);
    }
}
