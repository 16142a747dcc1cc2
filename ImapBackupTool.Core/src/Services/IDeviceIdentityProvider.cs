/*
 * Abstracts how a device identifier is obtained behind one method that returns it as a string.
 */
namespace ImapBackupTool.Core.Services
{
    public interface IDeviceIdentityProvider
    {
        string GetMacAddress();
    }
}
