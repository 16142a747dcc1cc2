/*
 * Holds a fixed, in-memory table of IMAP connection presets keyed by provider id, and a second
 * table mapping lowercase email domains to those ids. A preset is resolved either directly by id,
 * or from an email address, where the domain is looked up exactly and then tried against a
 * "yahoo." prefix and an ".onmicrosoft.com" suffix. A separate check maps a stored server host
 * back to an id by substring matching, with "Others" as the fallback. Both tables are built once
 * when the class is first used, and nothing in this class adds to or changes them afterwards.
 */
using System.Collections.Generic;

namespace ImapBackupTool.Common.Helpers;

public static class ProviderConfig
{
    /// <summary>
    /// Each key equals the ProviderId set inside its entry, so GetById hands back the preset whose
    /// id was requested. Every preset uses port 993 with UseSsl true except "ProtonMail", which
    /// points at loopback port 1143 without SSL. "Others" has an empty host, and "Yandex" sets
    /// RequiresAppPassword to false while still giving a hint, so the presence of a hint does not
    /// by itself mean an app password is required. Keys are compared case-sensitively by the
    /// default dictionary comparer, so "gmail" does not find "Gmail".
    /// </summary>
    private static readonly Dictionary<string, ImapProviderConfig> _providers =
    new()
    {
        ["Gmail"] = new()
        {
            ProviderId              = "Gmail",
            DisplayName             = "Gmail",
            ImapHost                = "imap.gmail.com",
            Port                    = 993,
            UseSsl                  = true,
            RequiresAppPassword     = true,
            AppPasswordHint         = "Gmail requires an App Password if 2-Step Verification is enabled. " +
                                      "Go to: Google Account → Security → App Passwords → Mail → Windows Computer.",
            EnableImapHint          = "Enable IMAP in Gmail: Settings → See all settings → Forwarding and POP/IMAP → Enable IMAP → Save."
        },
        ["GoogleWorkspace"] = new()
        {
            ProviderId          = "GoogleWorkspace",
            DisplayName         = "Google Workspace",
            ImapHost            = "imap.gmail.com",
            Port                = 993,
            UseSsl              = true,
            RequiresAppPassword = true,
            AppPasswordHint     = "Same as Gmail — use App Password if 2FA is enabled."
        },
        ["Outlook"] = new()
        {
            ProviderId  = "Outlook",
            DisplayName = "Outlook / Hotmail / Live",
            ImapHost    = "outlook.office365.com",
            Port        = 993,
            UseSsl      = true
        },
        ["Office365"] = new()
        {
            ProviderId  = "Office365",
            DisplayName = "Office 365 Business",
            ImapHost    = "outlook.office365.com",
            Port        = 993,
            UseSsl      = true
        },
        ["Yahoo"] = new()
        {
            ProviderId          = "Yahoo",
            DisplayName         = "Yahoo Mail",
            ImapHost            = "imap.mail.yahoo.com",
            Port                = 993,
            UseSsl              = true,
            RequiresAppPassword = true,
            AppPasswordHint     = "Yahoo Mail always requires an App Password. " +
                                  "Go to: Account Security → Generate app password → Other App.",
            EnableImapHint      = "Yahoo Mail Settings → More Settings → Mailboxes → Enable IMAP."
        },
        ["AOL"] = new()
        {
            ProviderId          = "AOL",
            DisplayName         = "AOL Mail",
            ImapHost            = "imap.aol.com",
            Port                = 993,
            UseSsl              = true,
            RequiresAppPassword = true,
            AppPasswordHint     = "AOL requires an App Password. Go to: Account Security → Generate app password."
        },
        ["iCloud"] = new()
        {
            ProviderId          = "iCloud",
            DisplayName         = "Apple iCloud",
            ImapHost            = "imap.mail.me.com",
            Port                = 993,
            UseSsl              = true,
            RequiresAppPassword = true,
            AppPasswordHint     = "iCloud always requires an App-Specific Password. " +
                                  "Go to: appleid.apple.com → Security → App-Specific Passwords → Generate.",
            EnableImapHint      = "Apple device → Settings → [Name] → iCloud → Mail → On."
        },
        ["Zoho"] = new()
        {
            ProviderId   = "Zoho",
            DisplayName  = "Zoho Mail",
            ImapHost     = "imap.zoho.com",
            Port         = 993,
            UseSsl       = true,
            EnableImapHint = "Enable IMAP in Zoho Mail: Settings → Mail Accounts → IMAP Access → Enable."
        },
        ["ZohoEU"] = new()
        {
            ProviderId  = "ZohoEU",
            DisplayName = "Zoho Mail EU",
            ImapHost    = "imappro.zoho.eu",
            Port        = 993,
            UseSsl      = true
        },
        ["Fastmail"] = new()
        {
            ProviderId          = "Fastmail",
            DisplayName         = "Fastmail",
            ImapHost            = "imap.fastmail.com",
            Port                = 993,
            UseSsl              = true,
            RequiresAppPassword = true,
            AppPasswordHint     = "Fastmail: Settings → Integrations → App Passwords → New App Password."
        },
        ["GMX"] = new()
        {
            ProviderId    = "GMX",
            DisplayName   = "GMX Mail",
            ImapHost      = "imap.gmx.com",
            Port          = 993,
            UseSsl        = true,
            EnableImapHint = "GMX: Settings → Email → POP3 & IMAP → Activate IMAP access."
        },
        ["GMXde"] = new()
        {
            ProviderId  = "GMXde",
            DisplayName = "GMX.de",
            ImapHost    = "imap.gmx.net",
            Port        = 993,
            UseSsl      = true
        },
        ["Webde"] = new()
        {
            ProviderId    = "Webde",
            DisplayName   = "Web.de",
            ImapHost      = "imap.web.de",
            Port          = 993,
            UseSsl        = true,
            EnableImapHint = "Web.de: Same as GMX — Settings → Email → POP3 & IMAP → Activate IMAP."
        },
        ["Yandex"] = new()
        {
            ProviderId          = "Yandex",
            DisplayName         = "Yandex Mail",
            ImapHost            = "imap.yandex.com",
            Port                = 993,
            UseSsl              = true,
            RequiresAppPassword = false,
            AppPasswordHint     = "Yandex: Settings → Security → App passwords → Create (recommended)."
        },
        ["Mailru"] = new()
        {
            ProviderId          = "Mailru",
            DisplayName         = "Mail.ru",
            ImapHost            = "imap.mail.ru",
            Port                = 993,
            UseSsl              = true,
            RequiresAppPassword = true,
            AppPasswordHint     = "Mail.ru: All programs and apps → Add new password."
        },
        ["QQMail"] = new()
        {
            ProviderId          = "QQMail",
            DisplayName         = "QQ Mail",
            ImapHost            = "imap.qq.com",
            Port                = 993,
            UseSsl              = true,
            RequiresAppPassword = true,
            AppPasswordHint     = "QQ Mail: Settings → Account → Enable IMAP → Generate authorization code.",
            EnableImapHint      = "QQ Mail: Settings → Account → Enable IMAP service → Send verification SMS."
        },
        ["163"] = new()
        {
            ProviderId          = "163",
            DisplayName         = "163.com (NetEase)",
            ImapHost            = "imap.163.com",
            Port                = 993,
            UseSsl              = true,
            RequiresAppPassword = true,
            AppPasswordHint     = "163.com: Settings → POP3/SMTP/IMAP → Enable IMAP → Generate client authorization password.",
            EnableImapHint      = "163.com: Settings → POP3/SMTP/IMAP → Enable IMAP."
        },
        ["126"] = new()
        {
            ProviderId          = "126",
            DisplayName         = "126.com (NetEase)",
            ImapHost            = "imap.126.com",
            Port                = 993,
            UseSsl              = true,
            RequiresAppPassword = true,
            AppPasswordHint     = "126.com: Same as 163.com procedure."
        },
        ["Naver"] = new()
        {
            ProviderId          = "Naver",
            DisplayName         = "Naver Mail",
            ImapHost            = "imap.naver.com",
            Port                = 993,
            UseSsl              = true,
            RequiresAppPassword = true,
            AppPasswordHint     = "Naver: Settings → IMAP/SMTP → Use app password.",
            EnableImapHint      = "Naver: Settings → IMAP/SMTP settings → Use IMAP/SMTP → Save."
        },
        ["AmazonWorkMail"] = new()
        {
            ProviderId  = "AmazonWorkMail",
            DisplayName = "Amazon WorkMail",
            ImapHost    = "imap.mail.us-east-1.awsapps.com",
            Port        = 993,
            UseSsl      = true
        },
        ["Mailcom"] = new()
        {
            ProviderId  = "Mailcom",
            DisplayName = "Mail.com",
            ImapHost    = "imap.mail.com",
            Port        = 993,
            UseSsl      = true
        },
        // ---------------------------------------------------------------
        // ProtonMail — Use Bridge (local IMAP on 127.0.0.1:1143)
        // ---------------------------------------------------------------
        ["ProtonMail"] = new()
        {
            ProviderId          = "ProtonMail",
            DisplayName         = "ProtonMail (Bridge)",
            ImapHost            = "127.0.0.1",
            Port                = 1143,
            UseSsl              = false,
            RequiresAppPassword = true,
            AppPasswordHint     = "ProtonMail requires Proton Mail Bridge to be installed and running. " +
                                  "IMAP connects to localhost:1143 via the Bridge. Use the Bridge password, not your account password."
        },
        // ---------------------------------------------------------------
        // Rambler
        // ---------------------------------------------------------------
        ["Rambler"] = new()
        {
            ProviderId  = "Rambler",
            DisplayName = "Rambler Mail",
            ImapHost    = "imap.rambler.ru",
            Port        = 993,
            UseSsl      = true
        },
        // ---------------------------------------------------------------
        // T-Online (Telekom)
        // ---------------------------------------------------------------
        ["TOnline"] = new()
        {
            ProviderId  = "TOnline",
            DisplayName = "T-Online (Telekom)",
            ImapHost    = "secureimap.t-online.de",
            Port        = 993,
            UseSsl      = true
        },
        // ---------------------------------------------------------------
        // Orange France
        // ---------------------------------------------------------------
        ["Orange"] = new()
        {
            ProviderId  = "Orange",
            DisplayName = "Orange France",
            ImapHost    = "imap.orange.fr",
            Port        = 993,
            UseSsl      = true
        },
        // ---------------------------------------------------------------
        // Libero.it (Italy)
        // ---------------------------------------------------------------
        ["Libero"] = new()
        {
            ProviderId  = "Libero",
            DisplayName = "Libero.it",
            ImapHost    = "imapmail.libero.it",
            Port        = 993,
            UseSsl      = true
        },
        // ---------------------------------------------------------------
        // Generic IMAP (user must supply server and port)
        // ---------------------------------------------------------------
        ["Others"] = new()
        {
            ProviderId  = "Others",
            DisplayName = "Others (IMAP)",
            ImapHost    = string.Empty,
            Port        = 993,
            UseSsl      = true
        }
    };

    // Domain → ProviderId
    private static readonly Dictionary<string, string> _domainMap =
    new()
    {
        ["gmail.com"]        = "Gmail",
        ["googlemail.com"]   = "Gmail",
        ["outlook.com"]      = "Outlook",
        ["hotmail.com"]      = "Outlook",
        ["live.com"]         = "Outlook",
        ["msn.com"]          = "Outlook",
        ["yahoo.com"]        = "Yahoo",
        ["yahoo.co.uk"]      = "Yahoo",
        ["yahoo.co.in"]      = "Yahoo",
        ["yahoo.de"]         = "Yahoo",
        ["yahoo.fr"]         = "Yahoo",
        ["yahoo.es"]         = "Yahoo",
        ["yahoo.it"]         = "Yahoo",
        ["yahoo.com.au"]     = "Yahoo",
        ["aol.com"]          = "AOL",
        ["icloud.com"]       = "iCloud",
        ["me.com"]           = "iCloud",
        ["mac.com"]          = "iCloud",
        ["zoho.com"]         = "Zoho",
        ["zohomail.com"]     = "Zoho",
        ["fastmail.com"]     = "Fastmail",
        ["fastmail.fm"]      = "Fastmail",
        ["gmx.com"]          = "GMX",
        ["gmx.net"]          = "GMX",
        ["gmx.de"]           = "GMXde",  // gmx.de has its own server imap.gmx.net
        ["web.de"]           = "Webde",
        ["yandex.com"]       = "Yandex",
        ["yandex.ru"]        = "Yandex",
        ["ya.ru"]            = "Yandex",
        ["mail.ru"]          = "Mailru",
        ["bk.ru"]            = "Mailru",
        ["inbox.ru"]         = "Mailru",
        ["list.ru"]          = "Mailru",
        ["qq.com"]           = "QQMail",
        ["163.com"]          = "163",
        ["126.com"]          = "126",
        ["naver.com"]        = "Naver",
        ["protonmail.com"]   = "ProtonMail",
        ["proton.me"]        = "ProtonMail",
        ["pm.me"]            = "ProtonMail",
        ["mail.com"]         = "Mailcom",
        ["rambler.ru"]       = "Rambler",
        ["t-online.de"]      = "TOnline",
        ["orange.fr"]        = "Orange",
        ["libero.it"]        = "Libero",
    };

    /// <summary>Gets provider config by ID. Returns null if not found.</summary>
    public static ImapProviderConfig GetById(string? providerId)
    {
        // Null, empty or whitespace ids return null before the lookup, which also keeps a null key
        // away from TryGetValue, where it would throw ArgumentNullException.
        if (string.IsNullOrWhiteSpace(providerId)) return null;
        // An unknown id also yields null, so callers cannot tell a blank id from a missing one;
        // surrounding spaces are not trimmed, so " Gmail" counts as unknown.
        return _providers.TryGetValue(providerId, out var config) ? config : null;
    }

    /// <summary>Auto-detects provider from email address domain. Returns null if unknown.</summary>
    public static ImapProviderConfig DetectFromEmail(string email)
    {
        // An address with no '@' returns null at once; this check also guarantees that Split below
        // yields at least two parts, so taking element 1 cannot go out of range.
        if (string.IsNullOrWhiteSpace(email) || !email.Contains("@"))
            return null;

        var domain = email.Split('@')[1].ToLowerInvariant().Trim();

        // Exact matches are tried first, and every id in the domain map is also a key in the
        // provider table, so a hit here always returns a preset. Subdomains are not matched:
        // "mail.gmail.com" misses this lookup, starts with neither fallback pattern, and ends in
        // null.
        if (_domainMap.TryGetValue(domain, out var id))
            return GetById(id);

        // Other yahoo.* country domains
        if (domain.StartsWith("yahoo."))
            return GetById("Yahoo");

        // Microsoft 365 tenant domain
        if (domain.EndsWith(".onmicrosoft.com"))
            return GetById("Office365");

        // Reached only when the exact map and both fallbacks fail; for example "yahoo.co.jp" is
        // caught by the prefix branch and "example.onmicrosoft.com" by the suffix branch, while
        // "example.org" ends here. "GoogleWorkspace", "ZohoEU", "AmazonWorkMail" and "Others" have
        // no domain route and are reachable only through GetById or GetAll.
        return null;
    }

    /// <summary>
    /// Auto-detects the provider ID from the IMAP host string.
    /// Used when stored hosts may not match ImapProviderConfig.ImapHost exactly.
    /// </summary>
    public static string DetectProviderIdFromHost(string host)
    {
        // Null, empty or whitespace hosts return "Others", the same id used when no pattern
        // matches, so this method never returns null.
        if (string.IsNullOrWhiteSpace(host)) return "Others";
        // Lowercasing makes the substring tests below case-insensitive; the host is not trimmed,
        // and Contains does not need it to be.
        var h = host.ToLowerInvariant();
        // Tests run in order and the first hit wins, which matters because patterns overlap:
        // "imap.gmail.com" also contains "mail.com", so putting that test earlier would report
        // Gmail hosts as "Mailcom". "GoogleWorkspace" shares this host, so it is reported as
        // "Gmail".
        if (h.Contains("gmail"))          return "Gmail";
        // Any host containing "yahoo", such as the preset host "imap.mail.yahoo.com", maps to
        // "Yahoo".
        if (h.Contains("yahoo"))          return "Yahoo";
        // "outlook.office365.com" is the host of both the "Outlook" and "Office365" presets, and
        // this branch returns "Outlook" for it, so "Office365" is never produced by this method.
        if (h.Contains("outlook") ||
            h.Contains("office365"))      return "Outlook";
        // Any host containing "aol", such as "imap.aol.com", maps to "AOL".
        if (h.Contains("aol"))            return "AOL";
        // The iCloud preset host "imap.mail.me.com" does not contain "icloud", so the "me.com"
        // test is what catches it; that host does not contain "mail.com", so the later test could
        // not claim it either way.
        if (h.Contains("icloud") ||
            h.Contains("me.com"))         return "iCloud";
        // "imappro.zoho.eu" also matches here, so the host of the "ZohoEU" preset comes back as
        // "Zoho".
        if (h.Contains("zoho"))           return "Zoho";
        // Likewise "imap.gmx.net", the host of the "GMXde" preset, is reported as "GMX".
        if (h.Contains("gmx"))            return "GMX";
        // Matches the preset host "imap.yandex.com".
        if (h.Contains("yandex"))         return "Yandex";
        if (h.Contains("mail.com"))       return "Mailcom";
        // Unknown host → Others
        return "Others";
    }

    /// <summary>Returns all providers in the registry.</summary>
    public static IEnumerable<ImapProviderConfig> GetAll() => _providers.Values;
}
