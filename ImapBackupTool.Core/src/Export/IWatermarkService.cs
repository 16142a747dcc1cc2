/*
 * Declares one method that turns PDF bytes into watermarked bytes.
 */
namespace ImapBackupTool.Core.Export
{
    public interface IWatermarkService
    {
        byte[] ApplyWatermark(byte[] pdfBytes);
    }
}
