using ImapBackupTool.Common.Helpers;
using ImapBackupTool.Common.Models;

namespace ImapBackupTool.Core.Export
{
    public interface IWatermarkService
    {
        byte[] ApplyWatermark(byte[] pdfBytes);
    }
}
