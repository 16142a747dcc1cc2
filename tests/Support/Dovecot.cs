/*
 * Debian's Dovecot for the backup tests: its own config in a temp folder, listening on free
 * loopback ports (imap with STARTTLS and imaps), any user with one password, and maildirs owned
 * by nobody. Messages and folders go in with doveadm.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using ImapBackupTool.Common.Helpers;
using Xunit;

namespace ImapBackupTool.Tests.Support
{
    public sealed class Dovecot : IDisposable
    {
        private readonly string _dir = Path.Combine(Path.GetTempPath(), "dovecot-" + Guid.NewGuid().ToString("N").Substring(0, 8));
        private readonly string _config;
        private readonly Process _master;

        public Dovecot()
        {
            // Both ports are picked before the config is written because the listeners embed them.
            ImapPort = FreePort();
            ImapsPort = FreePort();
            Directory.CreateDirectory(Path.Combine(_dir, "home"));
            _config = Path.Combine(_dir, "dovecot.conf");
            // Base, state and log directories all sit under _dir, apart from the system instance.
            // The static passdb accepts any user with Password. The static userdb maps each user
            // to home/%u as nobody:nogroup. Plaintext auth is allowed, so login over plain imap
            // works. The leading "<" makes Dovecot read the certificate and key from those files.
            File.WriteAllText(_config, string.Join("\n",
                "base_dir = " + _dir + "/run", "state_dir = " + _dir + "/state", "log_path = " + _dir + "/log",
                "listen = 127.0.0.1", "protocols = imap", "ssl = yes",
                "ssl_cert = </etc/dovecot/private/dovecot.pem", "ssl_key = </etc/dovecot/private/dovecot.key",
                "disable_plaintext_auth = no", "mail_location = maildir:~/Maildir",
                "passdb {", "  driver = static", "  args = password=" + Password, "}",
                "userdb {", "  driver = static", "  args = uid=nobody gid=nogroup home=" + _dir + "/home/%u", "}",
                "service imap-login {",
                "  inet_listener imap {", "    address = 127.0.0.1", "    port = " + ImapPort, "  }",
                "  inet_listener imaps {", "    address = 127.0.0.1", "    port = " + ImapsPort, "  }", "}", ""));
            // Hands the home folder to nobody:nogroup so maildirs created under the userdb's uid
            // can be written.
            Run("chown", "nobody:nogroup " + _dir + "/home");
            // -F keeps the master in the foreground, so this Process handle tracks it and Dispose
            // can wait for it to exit.
            _master = Process.Start(new ProcessStartInfo("dovecot", "-F -c " + _config) { UseShellExecute = false });
            // Only the imaps port is polled before the tests go on.
            WaitForPort(ImapsPort);
            // A static switch, so certificate checks stay off for the rest of the process, not
            // just this fixture.
            ImapClientSettings.AllowInvalidSslCertificates = true;
        }

        /// <summary>Every user signs in with this password.</summary>
        public const string Password = "secret";

        public string Host => "127.0.0.1";
        public int ImapPort { get; }
        public int ImapsPort { get; }

        /// <summary>
        /// doveadm is pointed at this instance's config, and the names go in unquoted, so folder
        /// names must not contain spaces.
        /// </summary>
        public void CreateFolder(string user, string folder) => Run("doveadm", $"-c {_config} mailbox create -u {user} {folder}");

        public void DeleteFolder(string user, string folder) => Run("doveadm", $"-c {_config} mailbox delete -u {user} {folder}");

        /// <summary>
        /// The raw message goes to doveadm save through standard input.
        /// </summary>
        public void Save(string user, string folder, byte[] message)
            => Run("doveadm", $"-c {_config} save -u {user} -m {folder}", message);

        public void Dispose()
        {
            // Asks the master to shut down, then waits up to 10 seconds for it; an IOException
            // while deleting the folder is ignored.
            Run("doveadm", $"-c {_config} stop");
            _master.WaitForExit(10000);
            try { Directory.Delete(_dir, true); } catch (IOException) { }
        }

        /// <summary>
        /// Standard input is always redirected and then closed, so a command that reads it sees end
        /// of input. Standard error is read to the end before waiting, and any non-zero exit fails
        /// the test with that text.
        /// </summary>
        private static void Run(string file, string arguments, byte[] input = null)
        {
            var start = new ProcessStartInfo(file, arguments)
            {
                UseShellExecute = false, RedirectStandardInput = true, RedirectStandardError = true, RedirectStandardOutput = true
            };
            using (var process = Process.Start(start))
            {
                if (input != null) process.StandardInput.BaseStream.Write(input, 0, input.Length);
                process.StandardInput.Close();
                var error = process.StandardError.ReadToEnd();
                process.WaitForExit();
                Assert.True(process.ExitCode == 0, file + " " + arguments + ": " + error);
            }
        }

        private static int FreePort()
        {
            // Port 0 lets the OS choose a free loopback port; stopping the listener releases it
            // for Dovecot.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        private static void WaitForPort(int port)
        {
            // Up to 100 connection attempts 100 ms apart, about 10 seconds, before timing out.
            for (int i = 0; i < 100; i++)
            {
                try
                {
                    using (new TcpClient("127.0.0.1", port)) return;
                }
                catch (SocketException) { Thread.Sleep(100); }
            }
            throw new TimeoutException("Dovecot did not start on port " + port + ".");
        }
    }

    /// <summary>
    /// xUnit creates one Dovecot for all test classes in the "Dovecot" collection and disposes of
    /// it after they finish.
    /// </summary>
    [CollectionDefinition(Name)]
    public sealed class DovecotCollection : ICollectionFixture<Dovecot>
    {
        public const string Name = "Dovecot";
    }
}
