using ImapBackupTool.Common.Models;
using ImapBackupTool.Core.Export.Writers;

namespace ImapBackupTool.Core.Export
{
    public interface IExportWriterRegistry
    {
        IEmailExportWriter GetWriter(ExportFormat format);
        IMergedEmailExportWriter GetMergedWriter(ExportFormat format);
    }
}
