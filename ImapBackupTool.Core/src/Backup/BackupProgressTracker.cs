/*
 * Turns counters into progress reports, with speed and ETA computed over a sliding window of
 * recent samples rather than the whole run. Start must run before Report; otherwise the stopwatch
 * stays at zero and speed and ETA both report 0.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using ImapBackupTool.Core.Services;

namespace ImapBackupTool.Core.Backup
{
    /// <summary>Calculates progress independently of the service orchestrator.</summary>
    internal sealed class BackupProgressTracker
    {
        private readonly Stopwatch _clock = new Stopwatch();
        private readonly Queue<(double Seconds, int Count, long Bytes)> _samples = new Queue<(double, int, long)>();
        public void Start() => _clock.Restart();
        /// <summary>
        /// Clamps at 100 and gives 0 for a zero or negative total. For example, 3 of 8 gives 37.
        /// </summary>
        public static int Percent(int done, int total) => total <= 0 ? 0 : (int)Math.Min(100d, 100d * done / total);
        public void Report(IProgress<BackupProgressInfo> progress, string message, int done, int total, long bytes, bool limitReached, int? percent = null, int folderIndex = -1, int folderDone = 0, int folderTotal = 0, string folder = "")
        {
            var now = _clock.Elapsed.TotalSeconds;
            _samples.Enqueue((now, done, bytes));
            while (_samples.Count > 1 && now - _samples.Peek().Seconds > 30) _samples.Dequeue();
            var sample = _samples.Peek();
            var elapsed = now - sample.Seconds;
            // The window is used once it spans 3 seconds. Before that, the whole-run average is
            // used after 5 seconds, and otherwise 0. Example: 120 more messages over 30 seconds
            // gives 4 per second, so 400 left shows an ETA of 100 seconds. The ETA is capped at
            // 356400.
            var rate = elapsed >= 3 ? (done - sample.Count) / elapsed : now >= 5 ? done / now : 0;
            // Bytes per second over the same window, reported below as MiB/s rounded to two
            // places.
            var speed = elapsed > 0 ? (bytes - sample.Bytes) / elapsed : now > 0 ? bytes / now : 0;
            var eta = rate > 0 ? (int)Math.Min(356400, Math.Ceiling(Math.Max(0, total - done) / rate)) : 0;
            progress?.Report(new BackupProgressInfo { StatusMessage = message, EmailsDone = done, TotalEmails = total, PercentComplete = percent ?? Percent(done, total), SpeedMbps = Math.Round(speed / 1048576.0, 2), EtaSeconds = eta, FreeLimitReached = limitReached, CurrentFolder = folder, FolderIndex = folderIndex, FolderDone = folderDone, FolderTotal = folderTotal });
        }
    }
}
