/*
 * The entry a front end calls to export a backed-up account to PST or OST. It lists the account's
 * stored message files, keeps the free edition to its per-folder allowance, plans the output
 * layout and hands the plan to the PST or OST exporter. Each message is read back through the
 * storage, so compressed and encrypted backups export too, and in the free edition it carries the
 * watermark, as CommercialModePolicy says. Failures, including cancellation, come back as a
 * failed Result.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using ImapBackupTool.Common.Contracts;
using ImapBackupTool.Common.Helpers;
using ImapBackupTool.Common.Models;
using ImapBackupTool.Core.Export.Ost;
using ImapBackupTool.Core.Export.Pst;
using ImapBackupTool.Core.Licensing;
using MimeKit;

namespace ImapBackupTool.Core.Export
{
    public sealed class BackupExportService
    {
        /// <summary>
        /// A file counts as a stored message only if its name ends with one of these, ignoring
        /// case: 'a.EML.GZ' counts, 'a.eml.bak' does not.
        /// </summary>
        private static readonly string[] StoredMessageExtensions = { ".eml", ".eml.gz", ".eml.enc", ".eml.gz.enc" };
        private readonly IEmailContentReader _reader;
        private readonly IExportMessageRepository _messages;
        private readonly CommercialModePolicy _policy;

        public BackupExportService(IEmailContentReader reader, IExportMessageRepository messages, CommercialModePolicy policy)
        {
            _reader = reader ?? throw new ArgumentNullException(nameof(reader));
            _messages = messages ?? throw new ArgumentNullException(nameof(messages));
            _policy = policy ?? throw new ArgumentNullException(nameof(policy));
        }

        public async Task<Result<ExportMailboxPlan>> ExportAsync(string accountId, ExportFormat format, ExportOptions options,
            IProgress<ExportProgressInfo> progress = null, CancellationToken token = default)
        {
            // Any other format, such as the EML that the example picks for an unknown word, fails
            // before the disk is touched.
            if (format != ExportFormat.PST && format != ExportFormat.OST)
                return Result<ExportMailboxPlan>.Fail(format + " export is not available; choose PST or OST.");
            if (options == null || string.IsNullOrWhiteSpace(options.OutputFolder))
                return Result<ExportMailboxPlan>.Fail("An output folder is required.");
            // A blank account id skips the reader and gives null, so it fails with the same
            // message as a backup folder that does not exist.
            var root = string.IsNullOrWhiteSpace(accountId) ? null : _reader.GetEmailsRoot(accountId);
            if (root == null || !Directory.Exists(root))
                return Result<ExportMailboxPlan>.Fail("No backup was found for account " + accountId + ".");
            try
            {
                // Every matching file in every subfolder of the root is collected. The policy then
                // trims the list with the folder index before the layout is planned.
                var files = Directory.GetFiles(root, "*", SearchOption.AllDirectories)
                    .Where(f => StoredMessageExtensions.Any(ext => f.EndsWith(ext, StringComparison.OrdinalIgnoreCase)))
                    .ToList();
                var folders = await _messages.GetMessageFileFolderIndexAsync(accountId).ConfigureAwait(false);
                var subjects = await _messages.GetMessageFileSubjectIndexAsync(accountId).ConfigureAwait(false);
                var plan = ExportMailboxLayout.Build(root, _policy.LimitEmailFiles(files, folders), options, subjects, folders);
                // An empty plan fails instead of writing output, whether the root held no message
                // files or the policy kept none.
                if (plan.TotalEmails == 0)
                    return Result<ExportMailboxPlan>.Fail("The backup of account " + accountId + " holds no messages to export.");

                // Each message is read during the exporter's work with the same token, so a cancel
                // can also stop a single read.
                Func<string, byte[]> read = path => ReadForExport(path, token);
                // The exporters are synchronous, so they run on a pool thread. A token that is
                // already cancelled stops the task before it starts, and the await throws.
                await Task.Run(() =>
                {
                    if (format == ExportFormat.PST)
                        PstMailboxExportService.ExportMailbox(plan, options.LayoutMode, read, progress, token);
                    else
                        OstBackupExportService.ExportAfterBackup(plan, options, read, progress, token);
                }, token).ConfigureAwait(false);
                return Result<ExportMailboxPlan>.Ok(plan);
            }
            catch (OperationCanceledException)
            {
                // A cancelled Task.Run throws TaskCanceledException, which derives from
                // OperationCanceledException, so it lands here and is not logged.
                return Result<ExportMailboxPlan>.Fail("Export cancelled.");
            }
            catch (Exception ex)
            {
                // Anything else is logged with the exception and reported with its message,
                // including the IOException from a failed read in ReadForExport.
                AppLogger.Error(format + " export failed for account " + accountId + ".", ex);
                return Result<ExportMailboxPlan>.Fail(format + " export failed: " + ex.Message);
            }
        }

        private byte[] ReadForExport(string path, CancellationToken token)
        {
            // The exporters take a plain Func, so the async read is waited for here. A failed read
            // is thrown as IOException, which stops the export instead of skipping the message.
            var read = _reader.ReadEmlAsync(path, token).GetAwaiter().GetResult();
            if (read.IsFailure)
                throw new IOException(read.ErrorMessage);
            // Other editions get the bytes exactly as read; only the free edition parses and
            // rewrites the message.
            if (!_policy.IsFreeEdition)
                return read.Value;

            using (var input = new MemoryStream(read.Value))
            using (var output = new MemoryStream())
            {
                // MimeKit parses the whole message so the watermark goes into its structure, then
                // writes it to a fresh buffer whose bytes are returned.
                var message = MimeMessage.Load(input, token);
                EmailExportWatermark.ApplyToMimeMessage(message);
                message.WriteTo(output, token);
                return output.ToArray();
            }
        }
    }
}
