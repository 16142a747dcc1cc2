/*
 * Defines license handling: read the activation state and current license, load or validate a
 * stored license, and activate by key or deactivate, with outcomes reported through Result.
 */
using ImapBackupTool.Common.Helpers;
using ImapBackupTool.Common.Models;
using System.Threading;
using System.Threading.Tasks;

namespace ImapBackupTool.Core.Services
{
    public interface ILicenseService
    {
        bool IsActivated { get; }
        LicenseInfo CurrentLicense { get; }

        LicenseInfo LoadValidLicense();
        Task ValidateStoredLicenseAsync(CancellationToken cancellationToken);

        Task<LicenseInfo> LoadLocalLicenseAsync();

        /// <summary>
        /// The cancellation token defaults to none, so callers may omit it.
        /// </summary>
        Task<Result<LicenseInfo>> ActivateAsync(
            string licenseKey,
            CancellationToken cancellationToken = default);

        Task<Result> DeactivateAsync(
            CancellationToken cancellationToken = default);
    }
}
