/*
 * Records one backup or migration session: the account, the start and end times, the outcome
 * counts and the failed UIDs, plus display strings derived from them. StartedAt defaults to UTC
 * now, and Duration exists only once CompletedAt is set.
 */
using System;
using System.Collections.Generic;

namespace ImapBackupTool.Common.Models
{
    public class BackupJob
    {
        public string Id { get; set; } = Guid.NewGuid().ToString();
        public string AccountId { get; set; }
        public string AccountEmail { get; set; }
        public string SessionType { get; set; } = "Backup";      // Backup | Migration
        public string DestinationEmail { get; set; }             // For migration sessions
        public DateTime StartedAt { get; set; } = DateTime.UtcNow;
        public DateTime? CompletedAt { get; set; }
        /// <summary>
        /// Null while CompletedAt is unset.
        /// </summary>
        public TimeSpan? Duration => CompletedAt.HasValue ? CompletedAt.Value - StartedAt : (TimeSpan?)null;
        /// <summary>
        /// Chooses the unit by thresholds and truncates. For example, 45.7 s shows 45s, 125 s shows
        /// 2m 5s and 3725 s shows 1h 2m; a job with no duration shows a dash.
        /// </summary>
        public string DurationDisplay => Duration.HasValue
            ? Duration.Value.TotalSeconds < 60 ? $"{(int)Duration.Value.TotalSeconds}s"
            : Duration.Value.TotalMinutes < 60 ? $"{(int)Duration.Value.TotalMinutes}m {Duration.Value.Seconds}s"
            : $"{(int)Duration.Value.TotalHours}h {Duration.Value.Minutes}m"
            : "—";
        public BackupStatus Status { get; set; }
        public int EmailsProcessed { get; set; }
        public int EmailsSkipped { get; set; }
        public int ErrorCount { get; set; }
        public ExportFormat SaveFormat { get; set; }
        public string DestinationPath { get; set; }
        public string ErrorSummary { get; set; }
        public List<string> FailedUids { get; set; } = new List<string>();

        public string StatusDisplay => Status.ToString();
        /// <summary>
        /// StartedAt is UTC by default, so it is converted to local time before formatting.
        /// </summary>
        public string DateDisplay => StartedAt.ToLocalTime().ToString("dd MMM yyyy  HH:mm");
    }
}
