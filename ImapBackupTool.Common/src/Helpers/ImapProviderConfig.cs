/*
 * Connection defaults for one mail provider (port 993 with SSL unless set), plus hint text for
 * providers that need an app password or IMAP to be enabled.
 */
namespace ImapBackupTool.Common.Helpers
{
    public class ImapProviderConfig
    {
        public string ProviderId { get; set; }
        public string DisplayName { get; set; }
        public string ImapHost { get; set; }
        public int Port { get; set; } = 993;
        public bool UseSsl { get; set; } = true;
        public bool RequiresAppPassword { get; set; }
        public string AppPasswordHint { get; set; }
        public string EnableImapHint { get; set; }
    }
}
