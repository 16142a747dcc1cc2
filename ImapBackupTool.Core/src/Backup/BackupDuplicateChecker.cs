/*
 * Treats a message as already backed up only when a stored path recorded for that account, folder
 * and hash still exists and its content still verifies against that hash.
 */
using System.Threading;
using System.Threading.Tasks;
using ImapBackupTool.Common.Contracts;

namespace ImapBackupTool.Core.Backup
{
    public sealed class BackupDuplicateChecker
    {
        private readonly IBackupRepository _repository;
        private readonly IBackupStorage _storage;
        public BackupDuplicateChecker(IBackupRepository repository, IBackupStorage storage)
        {
            _repository = repository ?? throw new System.ArgumentNullException(nameof(repository));
            _storage = storage ?? throw new System.ArgumentNullException(nameof(storage));
        }
        public async Task<bool> ExistsAsync(string accountId, string folder, string hash, CancellationToken token)
        {
            var paths = await _repository.GetMessagePathsByHashAsync(accountId, folder, hash).ConfigureAwait(false);
            // Candidates are checked in turn, and the first good copy ends the search. A missing
            // or corrupted copy is passed over, so a message with no intact copy is saved again.
            // An empty path list gives false.
            foreach (var candidate in paths)
            {
                token.ThrowIfCancellationRequested();
                if (_storage.ContainsBackupFile(candidate) &&
                    await _storage.VerifyIntegrityAsync(candidate, hash, token).ConfigureAwait(false))
                    return true;
            }
            return false;
        }
    }
}
