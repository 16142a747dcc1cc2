/*
 * Reads a command word and its arguments, runs one job against the storage and database classes,
 * and maps the outcome to an exit code. The codes are 0 on success, 1 on a failed job or missing
 * data, and 2 on an unknown command or wrong argument count. backup loads the password stored by
 * save-password, so save-password must run first for that address. Progress lines print as reports
 * arrive, and the database connection pools are cleared when the chosen command returns.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using ImapBackupTool.Common.Helpers;
using ImapBackupTool.Common.Models;
using ImapBackupTool.Core.Composition;
using ImapBackupTool.Core.Export;
using ImapBackupTool.Core.Licensing;
using ImapBackupTool.Core.Services;
using ImapBackupTool.Storage;

namespace ImapBackupTool.Example
{
    /// <summary>
    /// Creates the back end's real classes the way the desktop front end does and runs its jobs
    /// from the command line, as the free edition.
    /// </summary>
    internal static class Program
    {
        private const string Usage =
            "usage:\n" +
            "  save-password EMAIL                 (reads the password from standard input)\n" +
            "  backup HOST PORT ssl|starttls EMAIL BACKUPFOLDER [--compress] [--encrypt] [--skip-duplicates]\n" +
            "         [--from yyyy-MM-dd --to yyyy-MM-dd] [--allow-invalid-certificates]\n" +
            "  history\n" +
            "  export pst|ost email|folder EMAIL OUTFOLDER";

        private static int Main(string[] args)
        {
            try
            {
                // Each case checks the command word and the argument count together, so 'history
                // extra' fails its guard and ends with the usage text and exit code 2. With no
                // arguments the word is empty and no case matches.
                switch (args.Length > 0 ? args[0] : "")
                {
                    case "save-password" when args.Length == 2: return SavePassword(args[1]);
                    // backup needs at least six arguments: the word, host, port, mode, e-mail and
                    // folder. Anything after them is read as flags.
                    case "backup" when args.Length >= 6: return BackupAsync(args).GetAwaiter().GetResult();
                    case "history" when args.Length == 1: return HistoryAsync().GetAwaiter().GetResult();
                    case "export" when args.Length == 5: return ExportAsync(args).GetAwaiter().GetResult();
                    default:
                        Console.Error.WriteLine(Usage);
                        return 2;
                }
            }
            finally
            {
                DatabaseService.ClearConnectionPoolsOnExit();
            }
        }

        private static int SavePassword(string email)
        {
            // The password is the first line read from standard input.
            var saved = CredentialStore.SavePassword(email, Console.ReadLine());
            Console.WriteLine(saved.IsSuccess ? "Password saved for " + email + "." : saved.ErrorMessage);
            return saved.IsSuccess ? 0 : 1;
        }

        private static async Task<int> BackupAsync(string[] args)
        {
            // Flags are everything after the six positional arguments, in any order. A value flag
            // takes the entry right after it, as in '--from yyyy-MM-dd'.
            var flags = new List<string>(args.Skip(6));
            var email = args[4];
            var password = CredentialStore.LoadPassword(email);
            if (password.IsFailure)
            {
                Console.Error.WriteLine(password.ErrorMessage);
                return 1;
            }
            // This is a static setting, assigned before the service is built.
            ImapClientSettings.AllowInvalidSslCertificates = flags.Contains("--allow-invalid-certificates");
            var options = new BackupOptions
            {
                Email = email,
                ImapHost = args[1],
                Port = int.Parse(args[2], CultureInfo.InvariantCulture),
                UseSsl = args[3] == "ssl",
                DestinationPath = AppSettings.EnsureBackupContainerPath(args[5]),
                UseCompression = flags.Contains("--compress"),
                UseEncryption = flags.Contains("--encrypt"),
                SkipDuplicates = flags.Contains("--skip-duplicates"),
                DateFrom = ParseDate(Option(flags, "--from")),
                DateTo = ParseDate(Option(flags, "--to"))
            };
            // The date range is switched on as soon as either bound is given.
            options.UseDateRange = options.DateFrom.HasValue || options.DateTo.HasValue;

            var storage = new StorageService(options.DestinationPath, options.UseCompression, options.UseEncryption);
            var service = BackupServiceFactory.Create(new DatabaseService(), storage);
            using (var cancel = new CancellationTokenSource())
            {
                // Ctrl+C becomes a cancellation. Setting e.Cancel keeps the process from ending at
                // once, so the running backup sees the token instead.
                Console.CancelKeyPress += (sender, e) => { e.Cancel = true; cancel.Cancel(); };
                var result = await service.RunAsync(options, password.Value,
                    new ConsoleProgress<BackupProgressInfo>(p => Console.WriteLine(
                        $"[{p.PercentComplete,3}%] {p.StatusMessage} ({p.EmailsDone}/{p.TotalEmails})")), cancel.Token);
                if (result.IsFailure)
                {
                    Console.WriteLine("Backup failed: " + result.ErrorMessage);
                    return 1;
                }
                var job = result.Value;
                Console.WriteLine($"Status: {job.Status}, processed: {job.EmailsProcessed}, skipped: {job.EmailsSkipped}, errors: {job.ErrorCount}");
                Console.WriteLine("Backup folder: " + options.DestinationPath);
                return 0;
            }
        }

        private static async Task<int> HistoryAsync()
        {
            var database = new DatabaseService();
            // GetRecentJobsAsync is asked for 20 jobs, and totals over all jobs follow.
            foreach (var job in await database.GetRecentJobsAsync(20))
                Console.WriteLine($"{job.DateDisplay}  {job.AccountEmail}  {job.StatusDisplay}  processed {job.EmailsProcessed}, " +
                                  $"skipped {job.EmailsSkipped}, errors {job.ErrorCount}  {job.DurationDisplay}  {job.ErrorSummary}");
            Console.WriteLine($"Jobs: {await database.GetTotalJobCountAsync()}, successful: {await database.GetSuccessfulJobCountAsync()}, " +
                              $"failed: {await database.GetFailedJobCountAsync()}, e-mails backed up: {await database.GetTotalEmailsBackedUpAsync()}");
            return 0;
        }

        private static async Task<int> ExportAsync(string[] args)
        {
            // Any format word other than ost or pst becomes EML. BackupExportService rejects EML
            // with its own message, so the run ends with exit code 1.
            var format = args[1] == "ost" ? ExportFormat.OST : args[1] == "pst" ? ExportFormat.PST : ExportFormat.EML;
            var email = args[3];
            var database = new DatabaseService();
            // The account is looked up by the e-mail from the command line. Its Id, not the
            // e-mail, is what the export uses.
            var account = await database.GetAccountByIdAsync(email);
            if (account == null)
            {
                Console.Error.WriteLine("No backed-up account " + email + ".");
                return 1;
            }
            // Only the stored path is passed here, unlike the backup command, which also passes
            // compression and encryption.
            var storage = new StorageService(account.StoragePath);
            var options = new ExportOptions
            {
                LayoutMode = args[2] == "folder" ? ExportLayoutMode.OneFilePerFolder : ExportLayoutMode.OneFilePerEmail,
                AccountEmail = email,
                OutputFolder = args[4]
            };
            // No cancellation token is passed, so an export run from here cannot be cancelled.
            var result = await new BackupExportService(storage, database, CommercialModePolicy.Instance).ExportAsync(
                account.Id, format, options, new ConsoleProgress<ExportProgressInfo>(p => Console.WriteLine($"[{p.PercentComplete,3}%] {p.StatusMessage}")));
            if (result.IsFailure)
            {
                Console.WriteLine("Export failed: " + result.ErrorMessage);
                return 1;
            }
            Console.WriteLine($"Exported {result.Value.TotalEmails} e-mail(s) to {result.Value.ExportRoot}:");
            // Every file now under the export root is listed, including any that were there before
            // the export.
            foreach (var file in Directory.GetFiles(result.Value.ExportRoot, "*", SearchOption.AllDirectories))
                Console.WriteLine("  " + file);
            return 0;
        }

        private static string Option(List<string> flags, string name)
        {
            var index = flags.IndexOf(name);
            // A flag given as the last entry has no value and gives null, leaving that bound
            // unset. If a flag appears twice, IndexOf makes the first one win.
            return index >= 0 && index + 1 < flags.Count ? flags[index + 1] : null;
        }

        private static DateTime? ParseDate(string text)
            => text == null ? (DateTime?)null : DateTime.ParseExact(text, "yyyy-MM-dd", CultureInfo.InvariantCulture);

        /// <summary>Prints each report at once, on the reporting thread.</summary>
        private sealed class ConsoleProgress<T> : IProgress<T>
        {
            private readonly Action<T> _print;
            public ConsoleProgress(Action<T> print) => _print = print;
            public void Report(T value) => _print(value);
        }
    }
}
