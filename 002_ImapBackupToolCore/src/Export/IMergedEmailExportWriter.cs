using ImapBackupTool.Common.Helpers;
using ImapBackupTool.Common.Models;
using MimeKit;
using System.Collections.Concurrent;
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
