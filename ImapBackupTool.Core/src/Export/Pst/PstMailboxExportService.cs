/*
 * Turns an export plan into PST files, mirroring the OST service. It writes either one PST per
 * email in per-group subfolders, or a single Mailbox.pst at the export root with one folder per
 * group. EML bytes come from the callback, progress counts all emails across groups against
 * plan.TotalEmails, and the token is checked before each group and each message. The first failed
 * read or write is logged and rethrown, which ends the export.
 */
using System;
using System.IO;
using System.Threading;
using ImapBackupTool.Common.Helpers;
using ImapBackupTool.Common.Models;

namespace ImapBackupTool.Core.Export.Pst
{
    internal static class PstMailboxExportService
    {
        public static void ExportMailbox(
            ExportMailboxPlan plan,
            ExportLayoutMode layoutMode,
            Func<string, byte[]> readEmlBytes,
            IProgress<ExportProgressInfo> progress,
            CancellationToken token)
        {
            if (plan == null) throw new ArgumentNullException(nameof(plan));
            if (readEmlBytes == null) throw new ArgumentNullException(nameof(readEmlBytes));

            // Anything but OneFilePerFolder, including any other enum value, uses one PST per
            // email.
            if (layoutMode == ExportLayoutMode.OneFilePerFolder)
                ExportOnePstPerFolder(plan, readEmlBytes, progress, token);
            else
                ExportOnePstPerEmail(plan, readEmlBytes, progress, token);
        }

        private static void ExportOnePstPerEmail(
            ExportMailboxPlan plan,
            Func<string, byte[]> readEmlBytes,
            IProgress<ExportProgressInfo> progress,
            CancellationToken token)
        {
            // The export root is created up front, even if every group turns out to be empty.
            Directory.CreateDirectory(plan.ExportRoot);
            var done = 0;
            var total = plan.TotalEmails;

            foreach (var group in plan.Folders)
            {
                token.ThrowIfCancellationRequested();
                if (group.Emails.Count == 0) continue;
                // The subfolder is named from OutputFolderName if set, otherwise from the
                // sanitised display name. Empty groups are passed over before any directory is
                // made.
                var folderOut = Path.Combine(plan.ExportRoot, group.OutputFolderName ?? ExportMailboxLayout.SanitisePathSegment(group.DisplayName));
                Directory.CreateDirectory(folderOut);
                foreach (var mail in group.Emails)
                {
                    token.ThrowIfCancellationRequested();
                    // For example, FileBaseName "msg001" gives msg001.pst in the group subfolder.
                    var pstPath = Path.Combine(folderOut, mail.FileBaseName + ".pst");
                    try
                    {
                        var emlBytes = readEmlBytes(mail.EmlPath);
                        // An empty read is treated as a failure and rethrown by the general catch,
                        // not skipped.
                        if (emlBytes == null || emlBytes.Length == 0)
                            throw new IOException("No EML content was available for export.");

                        bool wrote;
                        // The using block closes the writer before the wrote check, so the failed
                        // file can then be deleted.
                        using (var writer = PstExportWriter.Open(pstPath))
                        {
                            var inbox = writer.GetOrCreateInboxFolder();
                            wrote = writer.AddEml(inbox, emlBytes);
                        }
                        if (!wrote)
                        {
                            TryDeleteExportFile(pstPath);
                            AppLogger.Warning($"PST export produced no message for {mail.FileBaseName}.");
                            throw new IOException("The requested mailbox message could not be written.");
                        }
                        done++;
                        ReportProgress(progress, done, total, $"PST: {group.DisplayName} — {mail.FileBaseName}");
                    }
                    catch (OperationCanceledException)
                    {
                        // Cancellation passes through without the skip warning.
                        throw;
                    }
                    catch (Exception ex)
                    {
                        // Logs and rethrows, so no later message in the plan is written.
                        AppLogger.Warning($"PST export skipped for {mail.FileBaseName}.", ex);
                        throw;
                    }
                }
            }
        }

        private static void ExportOnePstPerFolder(
            ExportMailboxPlan plan,
            Func<string, byte[]> readEmlBytes,
            IProgress<ExportProgressInfo> progress,
            CancellationToken token)
        {
            Directory.CreateDirectory(plan.ExportRoot);
            var done = 0;
            var total = plan.TotalEmails;

            // Single mailbox-level PST: every folder becomes a child of Top_of_Personal_Folders.
            var pstPath = Path.Combine(plan.ExportRoot, "Mailbox.pst");

            try
            {
                // All groups share one open writer, so the file is opened once and closed when
                // this using ends, even if a message fails.
                using (var writer = PstExportWriter.Open(pstPath))
                {
                    foreach (var group in plan.Folders)
                    {
                        token.ThrowIfCancellationRequested();
                        // Empty groups add no folder to the file.
                        if (group.Emails.Count == 0) continue;

                        // The folder name comes from the full IMAP path when known, otherwise from
                        // the display name.
                        var pstFolder = writer.GetOrCreateFolder(group.FullImapPath ?? group.DisplayName);

                        foreach (var mail in group.Emails)
                        {
                            token.ThrowIfCancellationRequested();
                            try
                            {
                                var emlBytes = readEmlBytes(mail.EmlPath);
                                if (emlBytes == null || emlBytes.Length == 0)
                                    throw new IOException("No EML content was available for export.");
                                // A false result from AddEml ends the export through the
                                // IOException; there is no per-message skip.
                                if (!writer.AddEml(pstFolder, emlBytes))
                                {
                                    AppLogger.Warning($"PST export skipped for {mail.FileBaseName}.");
                                    throw new IOException("The requested mailbox message could not be written.");
                                }

                                done++;
                                ReportProgress(
                                    progress,
                                    done,
                                    total,
                                    $"PST: {group.DisplayName} — {mail.FileBaseName}");
                            }
                            catch (OperationCanceledException)
                            {
                                throw;
                            }
                            catch (Exception ex)
                            {
                                AppLogger.Warning($"PST export skipped for {mail.FileBaseName}.", ex);
                                throw;
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Any failure, including one already logged per message, is logged again with the
                // file path before being rethrown.
                AppLogger.Error($"PST merged export failed for {pstPath}.", ex);
                throw;
            }
        }

        private static void ReportProgress(
            IProgress<ExportProgressInfo> progress,
            int done,
            int total,
            string message)
        {
            // The percentage uses double division and then truncates, so 5 of 8 gives 62. Nothing
            // is reported without a reporter or with a zero total.
            if (progress == null || total <= 0) return;
            progress.Report(new ExportProgressInfo
            {
                PercentComplete = Math.Min(100, (int)(100.0 * done / total)),
                StatusMessage = message
            });
        }

        private static void TryDeleteExportFile(string path)
        {
            try
            {
                // Delete errors are swallowed so the IOException from the caller is what
                // propagates.
                if (!string.IsNullOrWhiteSpace(path) && File.Exists(path))
                    File.Delete(path);
            }
            catch
            {
                // best-effort
            }
        }
    }
}
