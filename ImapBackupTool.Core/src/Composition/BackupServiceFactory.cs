/*
 * Wires the production object graph. One policy instance is shared by the pipeline factory and the
 * service. The client factory builds an IMAP client from the job's host, port, SSL flag, e-mail
 * and password, plus the process-wide certificate and timeout settings. The database object is
 * passed twice because it serves as both the account and the job repository.
 */
using ImapBackupTool.Common.Helpers;
using ImapBackupTool.Core.Licensing;
using ImapBackupTool.Core.Services;
using ImapBackupTool.IMAP;
using ImapBackupTool.Storage;

namespace ImapBackupTool.Core.Composition
{
    public static class BackupServiceFactory
    {
        public static BackupService Create(DatabaseService database, StorageService storage)
        {
            var policy = CommercialModePolicy.Instance;
            var pipelines = new BackupPipelineFactory(database, storage, (options, password) =>
                new ImapBackupMailClient(new ImapClientWrapper(
                    options.ImapHost, options.Port, options.UseSsl, options.Email, password,
                    ImapClientSettings.AllowInvalidSslCertificates,
                    ImapClientSettings.TimeoutSeconds)), policy);
            return new BackupService(database, database, pipelines, policy);
        }
    }
}
