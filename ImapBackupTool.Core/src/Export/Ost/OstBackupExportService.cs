/*
 * Entry point for OST export after a backup. It checks the plan, the options and the EML reader
 * for null, then hands off to OstMailboxExportService with the layout mode taken from the options.
 * Progress is passed through unchecked, so it may be null.
 */
using System;
using System.Threading;
using ImapBackupTool.Common.Models;

namespace ImapBackupTool.Core.Export.Ost
{
    internal static class OstBackupExportService
    {
        public static void ExportAfterBackup(
            ExportMailboxPlan plan,
            ExportOptions exportOptions,
            Func<string, byte[]> readEmlBytes,
            IProgress<ExportProgressInfo> progress,
            CancellationToken token)
        {
            if (plan == null) throw new ArgumentNullException(nameof(plan));
            if (exportOptions == null) throw new ArgumentNullException(nameof(exportOptions));
            if (readEmlBytes == null) throw new ArgumentNullException(nameof(readEmlBytes));

            OstMailboxExportService.ExportMailbox(
                plan,
                exportOptions.LayoutMode,
                readEmlBytes,
                progress,
                token);
        }
    }
}
