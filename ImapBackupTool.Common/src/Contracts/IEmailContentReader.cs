/*
 * Declares reading back stored backups: an account's email root, and one .eml file's bytes wrapped
 * in a Result.
 */
using System.Threading;
using System.Threading.Tasks;
using ImapBackupTool.Common.Helpers;

namespace ImapBackupTool.Common.Contracts;

public interface IEmailContentReader
{
    string GetEmailsRoot(string accountId);
    Task<Result<byte[]>> ReadEmlAsync(string filePath, CancellationToken token = default);
}
