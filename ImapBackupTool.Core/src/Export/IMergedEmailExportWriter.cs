/*
 * Declares an async contract for writing several parsed MIME messages together to one destination,
 * with cancellation.
 */
using MimeKit;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace ImapBackupTool.Core.Export
{
    public interface IMergedEmailExportWriter
    {
        Task WriteMergedAsync(
            IReadOnlyList<MimeMessage> messages,
            string destination,
            CancellationToken token);
    }
}
