/*
 * Declares account storage: fetching an account by id, saving one, and counting an account's
 * stored messages.
 */
using System.Threading.Tasks;
using ImapBackupTool.Common.Models;

namespace ImapBackupTool.Common.Contracts;

public interface IAccountRepository
{
    Task<EmailAccount?> GetAccountByIdAsync(string id);
    Task<bool> SaveAccountAsync(EmailAccount account);
    Task<int> GetMessageCountAsync(string accountId);
}
