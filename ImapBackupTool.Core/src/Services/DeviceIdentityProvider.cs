/*
 * Produces a stable device identifier in colon-separated MAC-address form. GetMacAddress prefers a
 * value hashed from the Windows MachineGuid, which stays the same across runs and adapter changes
 * and does not reveal the GUID. Only when the GUID cannot be read does it fall back to a real
 * adapter's physical address. If neither is available, it throws.
 */
using System;
using System.Linq;
using System.Security;
using System.Security.Cryptography;
using System.IO;
using System.Net.NetworkInformation;
using System.Text;
using Microsoft.Win32;

namespace ImapBackupTool.Core.Services
{
    public sealed class DeviceIdentityProvider : IDeviceIdentityProvider
    {
        /// <summary>
        /// Mixed into the hash ahead of the GUID; changing it changes every device's identifier.
        /// </summary>
        private const string DeviceHashPurpose = "SelnoTo.ImapMigrationTool.Device.v1|";

        public string GetMacAddress()
        {
            var machineGuid = ReadMachineGuid();
            if (!string.IsNullOrWhiteSpace(machineGuid))
                return CreatePseudonymousMacAddress(machineGuid);

            // The fallback choice is deterministic. Only six-byte addresses of wired or Wi-Fi
            // adapters qualify. Adapters that are up come first, then the lowest Id ignoring case,
            // so an unchanged machine yields the same adapter each time.
            var selected = NetworkInterface.GetAllNetworkInterfaces()
                .Where(item => item.NetworkInterfaceType != NetworkInterfaceType.Loopback)
                .Where(item => item.NetworkInterfaceType != NetworkInterfaceType.Tunnel)
                .Where(item => item.GetPhysicalAddress().GetAddressBytes().Length == 6)
                .Where(item => IsPhysicalAdapterType(item.NetworkInterfaceType))
                .OrderByDescending(item => item.OperationalStatus == OperationalStatus.Up)
                .ThenBy(item => item.Id, StringComparer.OrdinalIgnoreCase)
                .FirstOrDefault();
            if (selected == null)
                throw new InvalidOperationException("A stable identity could not be created for this Windows device.");
            return FormatAddress(selected.GetPhysicalAddress().GetAddressBytes());
        }

        private static string ReadMachineGuid()
        {
            // Administrators may have different 32/64-bit registry redirector
            // settings. The GUID is read only to create a stable hash.
            foreach (var view in new[] { RegistryView.Registry64, RegistryView.Registry32 })
            {
                try
                {
                    using (var baseKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, view))
                    using (var key = baseKey.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography", false))
                    {
                        var value = key?.GetValue("MachineGuid") as string;
                        if (!string.IsNullOrWhiteSpace(value)) return value.Trim();
                    }
                }
                catch (Exception ex) when (ex is SecurityException || ex is UnauthorizedAccessException || ex is IOException)
                {
                    // Standard users may not be able to read this key. Keep the
                    // previous local identity behavior in that case.
                }
            }
            return null;
        }

        private static string CreatePseudonymousMacAddress(string machineGuid)
        {
            // Upper-casing makes readings of the same GUID that differ only in letter case hash
            // alike.
            var bytes = Encoding.UTF8.GetBytes(DeviceHashPurpose + machineGuid.ToUpperInvariant());
            byte[] hash;
            using (var sha = SHA256.Create()) hash = sha.ComputeHash(bytes);
            try
            {
                var address = hash.Take(6).ToArray();
                // Mark this deterministic value as locally administered. It is
                // not a vendor MAC address and is intentionally irreversible.
                address[0] = (byte)((address[0] | 0x02) & 0xFE);
                return FormatAddress(address);
            }
            finally
            {
                // Both buffers are zeroed once the string is built, whether formatting succeeds or
                // throws.
                Array.Clear(bytes, 0, bytes.Length);
                Array.Clear(hash, 0, hash.Length);
            }
        }

        private static bool IsPhysicalAdapterType(NetworkInterfaceType type)
        {
            return type == NetworkInterfaceType.Ethernet ||
                   type == NetworkInterfaceType.GigabitEthernet ||
                   type == NetworkInterfaceType.FastEthernetFx ||
                   type == NetworkInterfaceType.FastEthernetT ||
                   type == NetworkInterfaceType.Wireless80211;
        }

        private static string FormatAddress(byte[] address)
        {
            // Two upper-case hex digits per byte, joined by colons; for example, bytes 0x3A and
            // 0x01 give "3A:01".
            return string.Join(":", address.Select(value => value.ToString("X2")));
        }
    }
}
