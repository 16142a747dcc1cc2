/*
 * Validates a backup request field by field and returns the first failure as a Result. When
 * several fields are wrong, the user sees only the earliest in this order: null options, e-mail,
 * server, password, destination, date range. Ok means every check passed.
 */
using ImapBackupTool.Common.Helpers;
using ImapBackupTool.Common.Models;

namespace ImapBackupTool.Core.Services
{
    /// <summary>
    /// Checks a backup request before anything is connected or written.
    /// </summary>
    public static class BackupOptionsValidator
    {
        public static Result Validate(BackupOptions options, string password)
        {
            if (options == null)
                return Result.Fail("Backup options are required.");
            if (string.IsNullOrWhiteSpace(options.Email))
                return Result.Fail("An e-mail address is required.");
            if (string.IsNullOrWhiteSpace(options.ImapHost))
                return Result.Fail("An IMAP server is required.");
            // IsNullOrEmpty rather than IsNullOrWhiteSpace, so a password made only of spaces is
            // accepted.
            if (string.IsNullOrEmpty(password))
                return Result.Fail("A password is required.");
            if (!options.IsDestinationValid)
                return Result.Fail("A backup destination folder is required.");
            if (!options.IsDateRangeValid)
                return Result.Fail("The date range is not valid: give both dates, with the start on or before the end.");
            return Result.Ok();
        }
    }
}
