/*
 * Builds one backup pipeline per job. It combines the repository, storage and commercial-mode
 * policy held since construction with the options, password, job id and limiter of that job. No
 * mail client is opened here. Create hands the pipeline a parameterless delegate that calls the
 * injected client factory with the captured options and password, so the pipeline decides when a
 * client is made and how many are made.
 */
using System;
using ImapBackupTool.Common.Contracts;
using ImapBackupTool.Common.Models;
using ImapBackupTool.Core.Backup;
using ImapBackupTool.Core.Licensing;
using ImapBackupTool.Core.Pipelines;

namespace ImapBackupTool.Core.Composition
{
    public sealed class BackupPipelineFactory : IBackupPipelineFactory
    {
        private readonly IBackupRepository _repository;
        private readonly IBackupStorage _storage;
        private readonly Func<BackupOptions, string, IBackupMailClient> _clients;
        private readonly CommercialModePolicy _policy;

        public BackupPipelineFactory(IBackupRepository repository, IBackupStorage storage,
            Func<BackupOptions, string, IBackupMailClient> clients, CommercialModePolicy policy)
        {
            _repository = repository ?? throw new ArgumentNullException(nameof(repository));
            _storage = storage ?? throw new ArgumentNullException(nameof(storage));
            _clients = clients ?? throw new ArgumentNullException(nameof(clients));
            _policy = policy ?? throw new ArgumentNullException(nameof(policy));
        }

        public IBackupPipeline Create(BackupOptions options, string password, string jobId, FreeTierEmailLimiter limiter)
        {
            return new BackupPipeline(_repository, _storage, () => _clients(options, password), options, jobId, _policy, limiter);
        }
    }
}
