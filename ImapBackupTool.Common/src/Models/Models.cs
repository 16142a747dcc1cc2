/*
 * Defines the shared enumerations for connection security, connection and backup status, export
 * options, logging, conflict handling, scheduling and multi-account runs.
 */
namespace ImapBackupTool.Common.Models
{
    public enum SslMode { SslOnConnect, StartTls, None }
    public enum ConnectionStatus { NotTested, Testing, Connected, Failed }
    public enum BackupStatus { Pending, Running, Completed, Failed, Cancelled, Interrupted }
    public enum ExportFormat { PST, EML, MBOX, PDF, HTML, MSG, OST }
    public enum ExportLayoutMode { OneFilePerEmail, OneFilePerFolder }
    /// <summary>
    /// Each member's underlying value equals the number in its name, for example TenGb is 10.
    /// </summary>
    public enum SplitSize { OneGb = 1, TwoGb = 2, FiveGb = 5, TenGb = 10 }
    public enum LogLevel { Info, Warning, Error, Debug }
    public enum ConflictResolution { Skip, Overwrite, KeepBoth }
    public enum ScheduleFrequency { Hourly, Daily, Weekly, OnStartup }
    public enum MultiBackupMode { Sequential, Parallel }
}
