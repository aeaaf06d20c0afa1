/*
 * Checks that tools.Write stores a message built by MessageTool.CreateMessage so that its subject
 * and addresses are absent from the raw bytes. It also checks that tools.Read returns the sender,
 * recipients, Cc, HTML body and attachment name unchanged, that writing to an existing path leaves
 * the file as it was, and that reading a missing file throws FileNotFoundException.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using MailClient.MailTools;
using MailClient.Tool;
using MimeKit;
using Xunit;

namespace MailClient.Tests
{
    public class MailStoreTests
    {
        private readonly string folder = TestFolder.Path;

        [Fact]
        public void WriteEncryptsAndReadGivesTheMessageBack()
        {
            string attachment = TestFolder.File("report.txt", "quarterly numbers");
            MimeMessage message = MessageTool.CreateMessage("<p>Hello <b>there</b></p>", "Store me", "alice@example.com",
                new List<string> { "bob@example.com", "carol@example.com" }, new List<string> { "dave@example.com" },
                new List<string> { attachment });
            string path = Path.Combine(folder, "store-me.eml");

            tools.Write(path, message);

            string onDisk = Encoding.UTF8.GetString(File.ReadAllBytes(path));
            Assert.DoesNotContain("Store me", onDisk);
            Assert.DoesNotContain("bob@example.com", onDisk);
            MimeMessage read = tools.Read(path);
            Assert.Equal("Store me", read.Subject);
            Assert.Equal("alice@example.com", read.From.Mailboxes.Single().Address);
            Assert.Equal(new[] { "bob@example.com", "carol@example.com" }, read.To.Mailboxes.Select(m => m.Address));
            Assert.Equal("dave@example.com", read.Cc.Mailboxes.Single().Address);
            Assert.Equal("<p>Hello <b>there</b></p>", read.HtmlBody);
            Assert.Equal("report.txt", ((MimePart)read.Attachments.Single()).FileName);

            byte[] before = File.ReadAllBytes(path);
            // Writing a different message to a path that already exists keeps the earlier bytes,
            // so the stored message is not replaced.
            tools.Write(path, MessageTool.CreateMessage("other", "Other", "eve@example.com",
                new List<string> { "bob@example.com" }, new List<string>(), new List<string>()));
            Assert.Equal(before, File.ReadAllBytes(path));

            Assert.Throws<FileNotFoundException>(() => tools.Read(Path.Combine(folder, "missing.eml")));
        }
    }
}
