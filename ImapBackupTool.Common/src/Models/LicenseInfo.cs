/*
 * Holds an activated license with its derived validity and display text, and a wrapper that
 * persists it with the device address and the time the server last validated it. Expiry is
 * compared in UTC, and a null ExpiresAt means the license never expires.
 */
using System;
using Newtonsoft.Json;

namespace ImapBackupTool.Common.Models
{
    public class LicenseInfo
    {
        public string LicenseKey { get; set; }
        public string CustomerEmail { get; set; }
        public string CustomerName { get; set; }
        public string Plan { get; set; }
        public DateTime? ExpiresAt { get; set; }
        public string MachineId { get; set; }
        public DateTime ActivatedAt { get; set; } = DateTime.UtcNow;
        public string AppVersion { get; set; }
        public string ProductId { get; set; }
        public string Status { get; set; }
        public string LicenseType { get; set; }
        public int MaxDevices { get; set; }
        public int ActivationCount { get; set; }
        public bool IsActive { get; set; } = true;
        /// <summary>
        /// Valid while active and either without an expiry date or expiring after the current
        /// moment.
        /// </summary>
        public bool IsValid => IsActive && (!ExpiresAt.HasValue || ExpiresAt.Value.ToUniversalTime() > DateTime.UtcNow);
        /// <summary>
        /// True within 30 days of expiry: 12.5 days left counts, 31 does not.
        /// </summary>
        public bool IsExpiringSoon => IsValid && ExpiresAt.HasValue && (ExpiresAt.Value.ToUniversalTime() - DateTime.UtcNow).TotalDays <= 30;
        /// <summary>
        /// Truncates partial days and floors at 0, so 12.9 days gives 12 and a past date gives 0;
        /// -1 means there is no expiry date.
        /// </summary>
        public int DaysRemaining => ExpiresAt.HasValue ? Math.Max(0, (int)(ExpiresAt.Value.ToUniversalTime() - DateTime.UtcNow).TotalDays) : -1;
        /// <summary>
        /// No date shows a lifetime license. Otherwise an invalid license, including an inactive
        /// one, shows Expired, one within 30 days shows a countdown, and any other shows its end
        /// date.
        /// </summary>
        public string ExpiryDisplay => ExpiresAt.HasValue
            ? (IsValid ? (IsExpiringSoon ? $"Expires in {DaysRemaining} days" : $"Valid until {ExpiresAt.Value.ToLocalTime():dd MMM yyyy}") : "Expired")
            : "Lifetime License";
        /// <summary>
        /// Falls back from Plan to LicenseType, then to Standard when both are blank.
        /// </summary>
        public string PlanDisplay => !string.IsNullOrWhiteSpace(Plan) ? Plan : (!string.IsNullOrWhiteSpace(LicenseType) ? LicenseType : "Standard");
        /// <summary>
        /// One bullet per key character, so only the key's length is revealed.
        /// </summary>
        public string MaskedKey => string.IsNullOrWhiteSpace(LicenseKey) ? string.Empty : new string('•', LicenseKey.Length);
    }

    public sealed class StoredLicense
    {
        [JsonProperty("license")]
        public LicenseInfo License { get; set; }

        [JsonProperty("device")]
        public string DeviceAddress { get; set; }

        /// <summary>
        /// Seconds since the Unix epoch.
        /// </summary>
        [JsonProperty("server_validated_at_unix_seconds")]
        public long ServerValidatedAtUnixSeconds { get; set; }

        /// <summary>
        /// JsonIgnore keeps this flag out of the saved JSON, so it exists only in memory.
        /// </summary>
        [JsonIgnore]
        public bool IsLegacyRecord { get; set; }
    }
}
