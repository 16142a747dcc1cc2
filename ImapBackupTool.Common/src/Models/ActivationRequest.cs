/*
 * Request bodies for license activation and validation, serialized by Newtonsoft.Json under
 * camelCase names. The activation request also sends the app version, taken from
 * AppSettings.ProductVersion when the object is created.
 */
using Newtonsoft.Json;

namespace ImapBackupTool.Common.Models
{
    public class ActivationRequest
    {
        [JsonProperty("licenseKey")]
        public string LicenseKey { get; set; }

        [JsonProperty("product")]
        public string Product { get; set; }

        [JsonProperty("macAddress")]
        public string MacAddress { get; set; }

        [JsonProperty("appVersion")]
        public string AppVersion { get; set; } = AppSettings.ProductVersion;
    }

    /// <summary>
    /// Same fields as ActivationRequest except the app version.
    /// </summary>
    public sealed class LicenseValidationRequest
    {
        [JsonProperty("licenseKey")]
        public string LicenseKey { get; set; }

        [JsonProperty("product")]
        public string Product { get; set; }

        [JsonProperty("macAddress")]
        public string MacAddress { get; set; }
    }
}
