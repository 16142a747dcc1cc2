using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

// Mono creates the user's DPAPI key pair on first use without a lock, so two test classes that
// protect a key at the same moment on a fresh machine can end up with different key pairs.
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace ImapBackupTool.Tests.Support
{
    /// <summary>Builds raw CRLF messages for the tests, and a progress sink that reports in place.</summary>
    public static class Mail
    {
        public static byte[] Message(string id, string subject, DateTime date, bool html = false, bool attachment = false,
            string to = "Alice <alice@example.test>", string cc = null)
        {
            var lines = new List<string>
            {
                "From: Bob Sender <bob@example.test>", "To: " + to
            };
            if (cc != null) lines.Add("Cc: " + cc);
            lines.AddRange(new[]
            {
                "Subject: " + subject, "Date: " + date.ToString("ddd, dd MMM yyyy HH:mm:ss +0000", CultureInfo.InvariantCulture),
                "Message-ID: <" + id + "@example.test>", "MIME-Version: 1.0", "Content-Type: multipart/mixed; boundary=mix", "",
                "--mix"
            });
            lines.AddRange(html
                ? new[] { "Content-Type: multipart/alternative; boundary=alt", "", "--alt", "Content-Type: text/plain; charset=utf-8", "",
                          "Text of " + subject + ".", "--alt", "Content-Type: text/html; charset=utf-8", "",
                          "<p>HTML of <b>" + subject + "</b></p>", "--alt--" }
                : new[] { "Content-Type: text/plain; charset=utf-8", "", "Text of " + subject + "." });
            if (attachment)
                lines.AddRange(new[] { "--mix", "Content-Type: application/pdf; name=report.pdf", "Content-Disposition: attachment; filename=report.pdf",
                                       "Content-Transfer-Encoding: base64", "", "JVBERi0xLjQKJcOkw7zDtsOfCg==" });
            lines.AddRange(new[] { "--mix--", "" });
            return Encoding.UTF8.GetBytes(string.Join("\r\n", lines));
        }
    }

    public sealed class Progress<T> : IProgress<T>
    {
        private readonly Action<T> _report;
        public Progress(Action<T> report) => _report = report;
        public void Report(T value) => _report(value);
    }
}
