/*
 * Turns an export plan into OST files on disk, either one file per email or one file per folder
 * group. Each message's EML bytes are read through the supplied callback. Both layouts keep one
 * running done counter against plan.TotalEmails for progress, skip groups with no emails, and
 * check the token before every group and every email. Any read or write failure is logged and
 * rethrown, so the first bad message stops the whole export, and files already written stay on
 * disk.
 */
using System;
using System.IO;
using System.Threading;
using ImapBackupTool.Common.Helpers;
using ImapBackupTool.Common.Models;

namespace ImapBackupTool.Core.Export.Ost
{
    internal static class OstMailboxExportService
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

            // Any layout other than OneFilePerFolder falls through to one OST per email.
            if (layoutMode == ExportLayoutMode.OneFilePerFolder)
                ExportOneOstPerFolder(plan, readEmlBytes, progress, token);
            else
                ExportOneOstPerEmail(plan, readEmlBytes, progress, token);
        }

        private static void ExportOneOstPerEmail(
            ExportMailboxPlan plan,
            Func<string, byte[]> readEmlBytes,
            IProgress<ExportProgressInfo> progress,
            CancellationToken token)
        {
            Directory.CreateDirectory(plan.ExportRoot);
            var done = 0;
            var total = plan.TotalEmails;

            foreach (var group in plan.Folders)
            {
                token.ThrowIfCancellationRequested();
                if (group.Emails.Count == 0) continue;
                // The output subfolder uses the plan's OutputFolderName when set, otherwise the
                // sanitised display name.
                var folderOut = Path.Combine(plan.ExportRoot, group.OutputFolderName ?? ExportMailboxLayout.SanitisePathSegment(group.DisplayName));
                Directory.CreateDirectory(folderOut);
                foreach (var mail in group.Emails)
                {
                    token.ThrowIfCancellationRequested();
                    // Each email gets its own file named after FileBaseName, so "msg001" becomes
                    // msg001.ost in the group's subfolder. A clash with an earlier file replaces
                    // it, because opening copies the template over the path.
                    var ostPath = Path.Combine(folderOut, mail.FileBaseName + ".ost");
                    try
                    {
                        var emlBytes = readEmlBytes(mail.EmlPath);
                        // Null or empty bytes count as a failure, not a skip: the IOException
                        // reaches the general catch below and is rethrown.
                        if (emlBytes == null || emlBytes.Length == 0)
                            throw new IOException("No EML content was available for export.");

                        bool wrote;
                        // The writer is disposed before the result is checked, so the file is
                        // already closed when it is deleted on failure.
                        using (var writer = OstExportWriter.Open(ostPath))
                        {
                            var inbox = writer.GetOrCreateInboxFolder();
                            wrote = writer.AddEml(inbox, emlBytes);
                        }
                        if (!wrote)
                        {
                            TryDeleteExportFile(ostPath);
                            AppLogger.Warning($"OST export produced no message for {mail.FileBaseName}.");
                            throw new IOException("The requested mailbox message could not be written.");
                        }
                        done++;
                        ReportProgress(progress, done, total, $"OST: {group.DisplayName} — {mail.FileBaseName}");
                    }
                    catch (OperationCanceledException)
                    {
                        // Cancellation is rethrown without the warning that other failures log.
                        throw;
                    }
                    catch (Exception ex)
                    {
                        // Logs the failing message and rethrows, so no later message is exported.
                        AppLogger.Warning($"OST export skipped for {mail.FileBaseName}.", ex);
                        throw;
                    }
                }
            }
        }

        private static void ExportOneOstPerFolder(
            ExportMailboxPlan plan,
            Func<string, byte[]> readEmlBytes,
            IProgress<ExportProgressInfo> progress,
            CancellationToken token)
        {
            Directory.CreateDirectory(plan.ExportRoot);
            var done = 0;
            var total = plan.TotalEmails;

            foreach (var group in plan.Folders)
            {
                token.ThrowIfCancellationRequested();
                if (group.Emails.Count == 0) continue;
                var groupOut = Path.Combine(plan.ExportRoot, group.OutputFolderName ?? ExportMailboxLayout.SanitisePathSegment(group.DisplayName));
                Directory.CreateDirectory(groupOut);
                // One OST per group, named from the sanitised display name and placed inside the
                // group's own subfolder.
                var ostPath = Path.Combine(groupOut, ExportMailboxLayout.SanitiseFileName(group.DisplayName, 80) + ".ost");

                try
                {
                    using (var writer = OstExportWriter.Open(ostPath))
                    {
                        // Messages go into a folder named from the full IMAP path when present,
                        // otherwise from the display name, under the file's root.
                        var pstFolder = writer.GetOrCreateFolder(group.FullImapPath ?? group.DisplayName);

                        foreach (var mail in group.Emails)
                        {
                            token.ThrowIfCancellationRequested();
                            try
                            {
                                var emlBytes = readEmlBytes(mail.EmlPath);
                                if (emlBytes == null || emlBytes.Length == 0)
                                    throw new IOException("No EML content was available for export.");
                                // AddEml returns false when the mapper could not parse the EML or
                                // store it, even on the retry without attachments.
                                if (!writer.AddEml(pstFolder, emlBytes))
                                {
                                    AppLogger.Warning($"OST export skipped for {mail.FileBaseName}.");
                                    throw new IOException("The requested mailbox message could not be written.");
                                }

                                done++;
                                ReportProgress(progress, done, total, $"OST: {group.DisplayName} — {mail.FileBaseName}");
                            }
                            catch (OperationCanceledException)
                            {
                                throw;
                            }
                            catch (Exception ex)
                            {
                                AppLogger.Warning($"OST export skipped for {mail.FileBaseName}.", ex);
                                throw;
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    // Failures for the whole group file, including ones already logged per
                    // message, are logged again as errors with the file path and rethrown.
                    AppLogger.Error($"OST merged export failed for {ostPath}.", ex);
                    throw;
                }
            }
        }

        private static void ReportProgress(
            IProgress<ExportProgressInfo> progress,
            int done,
            int total,
            string message)
        {
            // Nothing is reported without a reporter or with a zero total. For example, done 3 of
            // total 7 gives (int)42.86, which is 42 percent, and the cap holds the value at 100 if
            // done exceeds total.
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
                // Errors while deleting are swallowed so the IOException thrown by the caller is
                // the one that propagates.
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
