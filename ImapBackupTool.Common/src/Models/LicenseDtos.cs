/*
 * Shapes the license server's activation reply for Newtonsoft.Json, mapping snake_case JSON fields
 * onto properties. The issue and expiry dates arrive as raw strings and are not parsed here.
 */
using Newtonsoft.Json;

namespace ImapBackupTool.Common.Models
{
    /// <summary>
    /// The top-level fields use plain lowercase names, while the nested license uses snake_case.
    /// </summary>
    public class ActivationResponse
    {
        [JsonProperty("success")]
        public bool Success { get; set; }

        [JsonProperty("license")]
        public LicensePayload License { get; set; }

        [JsonProperty("message")]
        public string Message { get; set; }
    }

    public sealed class LicensePayload
    {
        [JsonProperty("license_key")]
        public string LicenseKey { get; set; }

        [JsonProperty("license_name")]
        public string LicenseName { get; set; }

        [JsonProperty("license_type")]
        public string LicenseType { get; set; }

        [JsonProperty("status")]
        public string Status { get; set; }

        [JsonProperty("product_id")]
        public string ProductId { get; set; }

        /// <summary>
        /// When these fields are absent from the JSON they keep their default of 0.
        /// </summary>
        [JsonProperty("max_devices")]
        public int MaxDevices { get; set; }

        [JsonProperty("activation_count")]
        public int ActivationCount { get; set; }

        [JsonProperty("issued_at")]
        public string IssuedAt { get; set; }

        [JsonProperty("expires_at")]
        public string ExpiresAt { get; set; }

        [JsonProperty("customer_email")]
        public string CustomerEmail { get; set; }

        [JsonProperty("customer_name")]
        public string CustomerName { get; set; }
    }
}
