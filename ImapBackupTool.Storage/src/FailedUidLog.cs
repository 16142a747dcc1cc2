/*
 * Appends one JSON object per failed message UID to FailedItems\{jobId}\failed_uids.json under the
 * backup root, escaping the reason by hand. Writes are serialised by an instance lock. Any error
 * is logged rather than thrown, so recording a failure never stops a backup.
 */
using System;
using System.IO;
using System.Text;
using ImapBackupTool.Common.Helpers;

namespace ImapBackupTool.Storage
{
    internal sealed class FailedUidLog
    {
        /// <summary>
        /// Serialises writers within this instance only; other processes appending to the same file
        /// are not coordinated.
        /// </summary>
        private readonly object _sync = new object();

        public void Write(string backupRoot, string jobId, uint uid, string reason)
        {
            // A blank job ID has no folder to write to, so the failure is dropped silently.
            if (string.IsNullOrWhiteSpace(jobId))
                return;

            try
            {
                lock (_sync)
                {
                    var dir = Path.Combine(backupRoot, "FailedItems", jobId);
                    Directory.CreateDirectory(dir);

                    // JSON line format: {"uid":1234,"reason":"...","time":"..."}
                    var line = BuildLine(uid, reason);
                    var path = Path.Combine(dir, "failed_uids.json");
                    File.AppendAllText(path, line + Environment.NewLine, Encoding.UTF8);
                }
            }
            catch (Exception ex)
            {
                AppLogger.Error("Could not record failed UID " + uid + " for job " + jobId + ".", ex);
            }
        }

        private static string BuildLine(uint uid, string reason)
        {
            // A null reason is written as an empty string, and the time is UTC in round-trip
            // format.
            return "{\"uid\":" + uid +
                   ",\"reason\":\"" + EscapeJson(reason ?? string.Empty) +
                   "\",\"time\":\"" + DateTime.UtcNow.ToString("o") + "\"}";
        }

        private static string EscapeJson(string value)
        {
            if (string.IsNullOrEmpty(value)) return string.Empty;
            var sb = new StringBuilder(value.Length + 8);
            foreach (var ch in value)
            {
                switch (ch)
                {
                    case '"':  sb.Append("\\\""); break;
                    case '\\': sb.Append("\\\\"); break;
                    case '\n': sb.Append("\\n");  break;
                    case '\r': sb.Append("\\r");  break;
                    case '\t': sb.Append("\\t");  break;
                    default:
                        if (ch < 0x20) sb.Append("\\u").Append(((int)ch).ToString("x4"));
                        else           sb.Append(ch);
                        break;
                }
            }
            return sb.ToString();
        }
    }
}
