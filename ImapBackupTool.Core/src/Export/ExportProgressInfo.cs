namespace ImapBackupTool.Core.Export
{
    /// <summary>
    /// Progress snapshot reported during an export.
    /// </summary>
    public class ExportProgressInfo
    {
        public int PercentComplete { get; set; }
        public int FilesDone { get; set; }
        public int TotalFiles { get; set; }
        public string StatusMessage { get; set; }
    }
}
