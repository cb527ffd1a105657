/*
 * Runs a Locky monitor against a random temporary folder and checks that decoys are created,
 * restored after a rename or a change, and reported by mail. xUnit builds a new LockyTests
 * instance for every test, so each test gets its own folder, and Dispose stops the monitor and
 * deletes that folder. The mail tests point Properties.Settings.Default at a local SMTP stub,
 * which queues the text of each session it receives, and they reload the settings afterwards.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace LockyMonitor.Tests
{
    public class LockyTests : IDisposable
    {
        readonly string monitorPath = Path.Combine(Path.GetTempPath(), "lockytest_" + Path.GetRandomFileName());
        readonly Locky locky = new Locky();

        /// <summary>
        /// Checks the condition every 100 ms until it holds or the deadline passes. With the
        /// default 10 seconds it gives up after about 100 checks and returns false instead of
        /// throwing, so callers wrap it in Assert.True.
        /// </summary>
        internal static bool WaitUntil(Func<bool> condition, int seconds = 10)
        {
            var end = DateTime.Now.AddSeconds(seconds);
            while (!condition())
            {
                if (DateTime.Now > end)
                    return false;
                Thread.Sleep(100);
            }
            return true;
        }

        internal static bool IsAsShipped(string path)
        {
            // True when DirHash reports that the target files under path have not changed.
            return !new DirHash().HasTargetFilesChanged(path);
        }

        public void Dispose()
        {
            locky.StopLocky();
            locky.Dispose();
            Directory.Delete(monitorPath, true);
        }

        [Fact]
        public void RunLockyCreatesTheFolderWithTheShippedDecoys()
        {
            locky.RunLocky(monitorPath);

            Assert.NotEmpty(Directory.GetFiles(monitorPath));
            Assert.True(IsAsShipped(monitorPath));
        }

        [Fact]
        public void RenamedDecoyIsRestored()
        {
            locky.RunLocky(monitorPath);
            var decoy = Directory.GetFiles(monitorPath).First();

            // Renaming leaves the original name missing, so waiting for File.Exists(decoy) checks
            // that the monitor puts the file back, and IsAsShipped checks its content.
            File.Move(decoy, decoy + ".locky");

            Assert.True(WaitUntil(() => File.Exists(decoy) && IsAsShipped(monitorPath)));
        }

        // Starts a minimal SMTP server on a free local port and points the mail settings at it.
        static TcpListener StartMailServer(ConcurrentQueue<string> mails)
        {
            // Port 0 lets the OS choose a free port, and the real port is read back from
            // LocalEndpoint for the settings.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            Task.Run(() => ReceiveMails(listener, mails));
            var settings = Properties.Settings.Default;
            settings["DoSendMail"] = true;
            settings["MailServer"] = "127.0.0.1";
            settings["MailOutgoingPort"] = ((IPEndPoint)listener.LocalEndpoint).Port.ToString();
            settings["MailFrom"] = "monitor@example.org";
            settings["MailTo"] = "admin@example.org";
            return listener;
        }

        [Fact]
        public void MailPasswordIsSentOnlyAfterStartTls()
        {
            var mails = new ConcurrentQueue<string>();
            var listener = StartMailServer(mails);
            Properties.Settings.Default["MailUsername"] = "monitor";
            Properties.Settings.Default["MailPassword"] = "secret";
            try
            {
                locky.RunLocky(monitorPath);
                File.WriteAllText(Directory.GetFiles(monitorPath).First(), "encrypted");

                // The stub closes the connection when it gets STARTTLS, so the recorded session
                // ends there. One session that contains STARTTLS but no AUTH shows the credentials
                // were not sent before encryption was asked for.
                Assert.True(WaitUntil(() => mails.Count > 0 && IsAsShipped(monitorPath)));
                var session = Assert.Single(mails);
                Assert.Contains("STARTTLS", session);
                Assert.DoesNotContain("AUTH", session);
            }
            finally
            {
                // Reload drops the in-memory changes so later tests start from the saved settings;
                // the disabled test parallelization keeps other tests from seeing them in the
                // meantime.
                Properties.Settings.Default.Reload();
                listener.Stop();
            }
        }

        [Fact]
        public void ChangedDecoySendsOneAlertMail()
        {
            var mails = new ConcurrentQueue<string>();
            var listener = StartMailServer(mails);
            try
            {
                locky.RunLocky(monitorPath);
                var decoy = Directory.GetFiles(monitorPath).First();

                File.WriteAllText(decoy, "encrypted");

                Assert.True(WaitUntil(() => mails.Count > 0 && IsAsShipped(monitorPath)));
                var mail = Assert.Single(mails);
                Assert.Contains("LockyMonitor Service!", mail);
                // The recorded text has the SMTP commands and headers before the first blank line
                // and the message body after it.
                var parts = mail.Split(new[] { "\r\n\r\n" }, 2, StringSplitOptions.None);
                // Convert.FromBase64String ignores the line breaks kept in the body, so a base64
                // body decodes as a whole.
                var body = parts[0].Contains("base64") ? Encoding.UTF8.GetString(Convert.FromBase64String(parts[1])) : parts[1];
                Assert.Contains(Path.GetFileName(decoy), body);
            }
            finally
            {
                Properties.Settings.Default.Reload();
                listener.Stop();
            }
        }

        // Queues each connection's commands and mail data until the listener stops; it offers
        // STARTTLS and AUTH but closes the connection when STARTTLS is asked for.
        static void ReceiveMails(TcpListener listener, ConcurrentQueue<string> mails)
        {
            while (true)
            {
                TcpClient client;
                // Stopping the listener makes AcceptTcpClient throw SocketException, which ends
                // the background loop. Connections are handled one at a time.
                try { client = listener.AcceptTcpClient(); }
                catch (SocketException) { return; }
                mails.Enqueue(ReceiveMail(client));
            }
        }

        static string ReceiveMail(TcpClient client)
        {
            var data = new StringBuilder();
            using (client)
            using (var stream = client.GetStream())
            using (var reader = new StreamReader(stream, Encoding.ASCII))
            using (var writer = new StreamWriter(stream, Encoding.ASCII) { AutoFlush = true, NewLine = "\r\n" })
            {
                writer.WriteLine("220 localhost");
                string line;
                while ((line = reader.ReadLine()) != null)
                {
                    var command = line.ToUpperInvariant();
                    // Commands are matched without regard to case, and every line except QUIT is
                    // recorded with CRLF.
                    if (!command.StartsWith("QUIT"))
                        data.Append(line).Append("\r\n");
                    if (command.StartsWith("EHLO"))
                        writer.WriteLine("250-localhost\r\n250-STARTTLS\r\n250 AUTH PLAIN");
                    else if (command.StartsWith("STARTTLS"))
                    {
                        writer.WriteLine("220 ready");
                        // Breaking out disposes the stream and closes the connection before any
                        // TLS handshake, so nothing sent after STARTTLS is recorded.
                        break;
                    }
                    else if (command.StartsWith("AUTH"))
                        writer.WriteLine("235 ok");
                    else if (command.StartsWith("DATA"))
                    {
                        writer.WriteLine("354 end with .");
                        // Data lines are recorded as sent until the lone dot that ends the
                        // message; a null from a closed connection also stops the loop.
                        while ((line = reader.ReadLine()) != null && line != ".")
                            data.Append(line).Append("\r\n");
                        writer.WriteLine("250 queued");
                    }
                    else if (command.StartsWith("QUIT"))
                    {
                        writer.WriteLine("221 bye");
                        break;
                    }
                    else
                        writer.WriteLine("250 ok");
                }
            }
            return data.ToString();
        }
    }
}
