/*
 * Writes one parsed MIME message to a destination in the format the writer reports.
 */
using System.Threading;
using System.Threading.Tasks;
using ImapBackupTool.Common.Models;

namespace ImapBackupTool.Core.Export
{
    public interface IEmailExportWriter
    {
        ExportFormat Format { get; }
        Task WriteAsync(MimeKit.MimeMessage message, string destination, CancellationToken token);
    }
}
