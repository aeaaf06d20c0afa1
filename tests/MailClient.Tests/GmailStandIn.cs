using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Threading;
using MimeKit;
using Xunit;

namespace MailClient.Tests
{
    /// <summary>
    /// Runs stubs/gmail/gmail_standin.py (Gmail's IMAP and SMTP, Google's sign-in) on 127.0.0.1 for the
    /// tests of one collection; the run maps the code's host names there in /etc/hosts and trusts
    /// the stand-in's certificate (README).
    /// </summary>
    public sealed class GmailStandIn : IDisposable
    {
        public const string Password = "app-password";
        public static readonly string[] Accounts = { "all@gmail.com", "new@gmail.com", "wrong@gmail.com", "sender@gmail.com", "receiver@gmail.com", "oauth@gmail.com" };

        public readonly string DataPath = Path.Combine(TestFolder.Path, "standin");
        private readonly Process process;

        public GmailStandIn()
        {
            string stubs = AppDomain.CurrentDomain.BaseDirectory;
            // Climbs from the test binaries' folder through its parents until one of them contains
            // a stubs directory.
            while (!Directory.Exists(Path.Combine(stubs, "stubs")))
            {
                stubs = Path.GetDirectoryName(stubs.TrimEnd(Path.DirectorySeparatorChar));
            }
            stubs = Path.Combine(stubs, "stubs", "gmail");
            Directory.CreateDirectory(DataPath);
            // The JSON object is built by hand from Accounts and Password; the addresses contain
            // no quotes or backslashes, so nothing needs escaping.
            File.WriteAllText(Path.Combine(DataPath, "accounts.json"), "{" + string.Join(",", Accounts.Select(a => "\"" + a + "\": \"" + Password + "\"")) + "}");
            process = Process.Start(new ProcessStartInfo("python3", "\"" + Path.Combine(stubs, "gmail_standin.py") + "\" \"" + DataPath + "\"") { UseShellExecute = false });
            foreach (int port in new[] { 993, 465, 443 })
            {
                // Each port is polled every 100 ms. After 100 caught failures the exception filter
                // no longer matches and the next SocketException escapes, which gives each port
                // about ten seconds.
                for (int tries = 0; ; tries++)
                {
                    try { using (new TcpClient("127.0.0.1", port)) break; }
                    catch (SocketException) when (tries < 100) { Thread.Sleep(100); }
                }
            }
        }

        /// <summary>Puts one message a flag into the account's inbox, in order; true means seen.</summary>
        public List<MimeMessage> Seed(string account, params bool[] seen)
        {
            string folder = Path.Combine(DataPath, account);
            Directory.CreateDirectory(folder);
            var messages = new List<MimeMessage>();
            for (int i = 0; i < seen.Length; i++)
            {
                var message = new MimeMessage();
                // A fresh Message-Id gives each message its own file name once received, because
                // stored files are named after it.
                message.MessageId = MimeKit.Utils.MimeUtils.GenerateMessageId("example.com");
                message.From.Add(new MailboxAddress("Sender Name", "someone@example.com"));
                message.To.Add(new MailboxAddress("", account));
                message.Subject = account + " message " + i;
                message.Body = new TextPart("plain") { Text = "Body " + i };
                // The seen flag is recorded only in the file name, as a .seen.eml suffix.
                string path = Path.Combine(folder, i + (seen[i] ? ".seen.eml" : ".eml"));
                message.WriteTo(path);
                // Message i is dated 60 minus i minutes ago, for example 60 minutes for i = 0 and
                // 58 for i = 2, so the file times rise in seeding order.
                File.SetLastWriteTimeUtc(path, DateTime.UtcNow.AddMinutes(i - 60));
                messages.Add(message);
            }
            return messages;
        }

        /// <summary>The messages that landed in the account's inbox on the stand-in.</summary>
        public List<MimeMessage> Inbox(string account)
        {
            string folder = Path.Combine(DataPath, account);
            return Directory.Exists(folder) ? Directory.GetFiles(folder, "*.eml").Select(f => MimeMessage.Load(f)).ToList() : new List<MimeMessage>();
        }

        public void Dispose()
        {
            // Waiting for the exit after Kill ensures the process has ended before disposal
            // returns.
            process.Kill();
            process.WaitForExit();
        }
    }

    [CollectionDefinition("Gmail stand-in")]
    public class GmailStandInCollection : ICollectionFixture<GmailStandIn>
    {
    }
}
