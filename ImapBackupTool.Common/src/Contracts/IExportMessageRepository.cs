/*
 * Declares two per-account string-to-string lookups for export, one of subjects and one of
 * folders; the subject lookup takes a page size, defaulting to 2000.
 */
using System.Collections.Generic;
using System.Threading.Tasks;

namespace ImapBackupTool.Common.Contracts;

public interface IExportMessageRepository
{
    Task<Dictionary<string, string>> GetMessageFileSubjectIndexAsync(string accountId, int pageSize = 2000);
    Task<Dictionary<string, string>> GetMessageFileFolderIndexAsync(string accountId);
}
