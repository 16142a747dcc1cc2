/*
 * Checks the shared helpers without an IMAP server. These are the credential store, provider
 * lookup by address and host, the device identity, link opening with its logging, and the backup
 * container path rule. Each assertion pins an exact result or message for normal, blank, null or
 * unknown input.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using ImapBackupTool.Common.Helpers;
using ImapBackupTool.Common.Models;
using ImapBackupTool.Core.Licensing;
using ImapBackupTool.Core.Services;
using ImapBackupTool.Storage;
using Xunit;

namespace ImapBackupTool.Tests
{
    public sealed class CommonTests
    {
        [Fact]
        public void SavedPasswordsRoundTripAndRefuseBadInput()
        {
            // A random account id keeps this test apart from any credential already in the shared
            // tokens folder.
            var id = "test-" + Guid.NewGuid().ToString("N") + "@example.test";
            Assert.False(CredentialStore.HasPassword(id));
            Assert.Equal("No saved credential found for account: " + id, CredentialStore.LoadPassword(id).ErrorMessage);

            Assert.True(CredentialStore.SavePassword(id, "pässword 1").IsSuccess);
            Assert.True(CredentialStore.HasPassword(id));
            Assert.Equal("pässword 1", CredentialStore.LoadPassword(id).Value);
            // The .cred file in TokensFolder must not contain the password as plain text.
            Assert.DoesNotContain("pässword", File.ReadAllText(Path.Combine(AppSettings.TokensFolder, id + ".cred")));

            Assert.True(CredentialStore.DeletePassword(id).IsSuccess);
            Assert.False(CredentialStore.HasPassword(id));
            // Deleting a credential that is already gone still succeeds.
            Assert.True(CredentialStore.DeletePassword(id).IsSuccess);
            // Blank, empty and null ids all fail with the same message.
            Assert.Equal("Account ID is required.", CredentialStore.SavePassword(" ", "x").ErrorMessage);
            Assert.Equal("Account ID is required.", CredentialStore.LoadPassword("").ErrorMessage);
            Assert.Equal("Account ID is required.", CredentialStore.DeletePassword(null).ErrorMessage);
            Assert.Equal("Password cannot be empty.", CredentialStore.SavePassword(id, "").ErrorMessage);
            Assert.False(CredentialStore.HasPassword(" "));
        }

        [Fact]
        public void ProvidersAreDetectedFromAddressesAndHosts()
        {
            // Domain matching ignores case ("Gmail.com"), and any subdomain of onmicrosoft.com
            // maps to Office365.
            Assert.Equal("imap.gmail.com", ProviderConfig.DetectFromEmail("Someone@Gmail.com").ImapHost);
            Assert.Equal("Yahoo", ProviderConfig.DetectFromEmail("a@yahoo.ca").ProviderId);
            Assert.Equal("Office365", ProviderConfig.DetectFromEmail("a@corp.onmicrosoft.com").ProviderId);
            Assert.Null(ProviderConfig.DetectFromEmail("a@example.test"));
            Assert.Null(ProviderConfig.DetectFromEmail("not-an-address"));
            Assert.Equal("outlook.office365.com", ProviderConfig.GetById("Outlook").ImapHost);
            Assert.Null(ProviderConfig.GetById("Nobody"));
            Assert.Null(ProviderConfig.GetById(null));
            // Host matching also ignores case. An unknown or blank host gives "Others" rather than
            // null.
            Assert.Equal("Yahoo", ProviderConfig.DetectProviderIdFromHost("IMAP.mail.yahoo.com"));
            Assert.Equal("Outlook", ProviderConfig.DetectProviderIdFromHost("outlook.office365.com"));
            Assert.Equal("Others", ProviderConfig.DetectProviderIdFromHost("127.0.0.1"));
            Assert.Equal("Others", ProviderConfig.DetectProviderIdFromHost(" "));
            var all = ProviderConfig.GetAll().ToList();
            Assert.Contains(all, p => p.ProviderId == "iCloud" && p.RequiresAppPassword);
            // No provider id appears twice.
            Assert.Equal(all.Count, all.Select(p => p.ProviderId).Distinct().Count());
        }

        [Fact]
        public void DeviceIdentityIsTheSameWellFormedAddressOnEveryCall()
        {
            var first = new DeviceIdentityProvider().GetMacAddress();

            // The result must be six uppercase hex pairs joined by colons, and a second instance
            // must return the same value.
            Assert.Matches(new Regex("^([0-9A-F]{2}:){5}[0-9A-F]{2}$"), first);
            Assert.Equal(first, new DeviceIdentityProvider().GetMacAddress());
        }

        [Fact]
        public void LinksReportThatTheDesktopOpenerIsMissing()
        {
            // A random URL makes the log line found below belong to this call.
            var url = "https://example.test/" + Guid.NewGuid().ToString("N");

            // Each open call is expected to return false here and to log a WARN line in
            // LogsFolder.
            Assert.False(AppLinks.OpenUrl(url));
            Assert.False(AppLinks.OpenHelp());
            Assert.False(AppLinks.OpenWebsite());
            // OpenPurchaseWebsite returns nothing, so this only checks that it does not throw.
            PurchaseLinks.OpenPurchaseWebsite();

            var log = Directory.GetFiles(AppSettings.LogsFolder).Select(File.ReadAllText);
            Assert.Contains(log, text => text.Contains("[WARN] Failed to open URL: " + url));
        }

        [Fact]
        public void BackupContainerIsAddedOnceToTheChosenFolder()
        {
            var chosen = Path.Combine(Path.GetTempPath(), "Backups");

            // A whitespace-only path gives an empty string.
            Assert.Equal(string.Empty, AppSettings.EnsureBackupContainerPath("  "));
            // Spaces and a trailing slash are trimmed before the container folder is added.
            Assert.Equal(Path.Combine(chosen, AppSettings.BackupContainerFolderName), AppSettings.EnsureBackupContainerPath(" " + chosen + "/ "));
            var upper = Path.Combine(chosen, AppSettings.BackupContainerFolderName.ToUpperInvariant());
            // A path already ending in the container name, in any case, comes back as it is, minus
            // the slash, with no second container folder added.
            Assert.Equal(upper, AppSettings.EnsureBackupContainerPath(upper + "/"));
            var root = Path.GetPathRoot(chosen);
            // For a drive root the container goes straight under the root.
            Assert.Equal(Path.Combine(root, AppSettings.BackupContainerFolderName), AppSettings.EnsureBackupContainerPath(root));
        }
    }
}
