/*
 * Drives Gmails with an app password against GmailStandIn: a full receive, a receive of unseen
 * mail only, a send with an attachment, and the refusal of a wrong password. Each received message
 * must be written as an .eml file in the user's inbox folder under the current directory,
 * unreadable in its raw bytes but restored by tools.Read. It must also be indexed exactly once in
 * the DBOperate message table. Errors and notices arrive through the errors and infos callbacks,
 * which the tests check for emptiness or exact counts.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using MailClient.DB;
using MailClient.GmailClient;
using MailClient.MailTools;
using MailClient.MFactory;
using MailClient.Model;
using MailClient.Tool;
using MimeKit;
using Xunit;

namespace MailClient.Tests
{
    [Collection("Gmail stand-in")]
    public class GmailPasswordTests
    {
        private readonly GmailStandIn standIn;
        private readonly DBOperate operate = new DBOperate();
        private readonly Gmails gmails = new EmailFactory().CreateGmails();
        private readonly List<string> errors = new List<string>();
        private readonly List<string> infos = new List<string>();

        public GmailPasswordTests(GmailStandIn standIn)
        {
            this.standIn = standIn;
        }

        /// <summary>
        /// Saves the account with the same password GmailStandIn writes into its accounts file, so
        /// the server accepts the login.
        /// </summary>
        private void Save(string user)
        {
            operate.InsertUsers(new AccountModel { UserName = user, MailAccountName = user, MailPassword = GmailStandIn.Password, MailType = EnumMailType.Gmail });
        }

        [Fact]
        public async Task ReceiveAllStoresEachMessageEncryptedAndIndexedOnce()
        {
            const string user = "all@gmail.com";
            Save(user);
            List<MimeMessage> seeded = standIn.Seed(user, false, true, false);

            List<MimeMessage> received = await gmails.ReceiveMailAsync(user, GmailStandIn.Password, CancellationToken.None, errors.Add);

            Assert.Empty(errors);
            Assert.Equal(seeded.Select(m => m.Subject), received.Select(m => m.Subject));
            foreach (MimeMessage message in seeded)
            {
                // The stored file is named after the Message-Id passed through
                // MessageTool.FilterString, with .eml appended.
                string path = Path.Combine(TestFolder.Path, user, "inbox", MessageTool.FilterString(message.MessageId) + ".eml");
                // The raw bytes read as UTF-8 must not show the subject, yet tools.Read must
                // return it, so the file holds the message only in encrypted form.
                Assert.DoesNotContain(message.Subject, Encoding.UTF8.GetString(File.ReadAllBytes(path)));
                Assert.Equal(message.Subject, tools.Read(path).Subject);
            }
            List<MimeMessageModel> index = operate.GetAllMimeMessage(user, "inbox");
            Assert.Equal(seeded.Select(m => m.Subject), index.Select(m => m.MessageSubject));
            Assert.All(index, m => Assert.Equal("Visible", m.MessageState));
            // Sender Name is the display name that Seed puts in From, and ConvertToMailMessage
            // must carry it into MailName.
            Assert.Equal("Sender Name", MessageTool.ConvertToMailMessage(received[0]).MailName);

            // A second full receive returns all three messages again, but the index and the folder
            // still hold three entries each, so repeating a receive adds no duplicates.
            Assert.Equal(3, (await gmails.ReceiveMailAsync(user, GmailStandIn.Password, CancellationToken.None, errors.Add)).Count);
            Assert.Equal(3, operate.GetAllMimeMessage(user, "inbox").Count);
            Assert.Equal(3, Directory.GetFiles(Path.Combine(TestFolder.Path, user, "inbox")).Length);
        }

        [Fact]
        public async Task ReceiveNewGivesOnlyTheUnseen()
        {
            const string user = "new@gmail.com";
            Save(user);
            // The seen flags are true, false, false: the first message is already seen, so only
            // the last two are returned and indexed.
            List<MimeMessage> seeded = standIn.Seed(user, true, false, false);

            List<MimeMessage> received = await gmails.ReceiveNewMailAsync(user, GmailStandIn.Password, CancellationToken.None, errors.Add);

            Assert.Empty(errors);
            Assert.Equal(seeded.Skip(1).Select(m => m.Subject), received.Select(m => m.Subject));
            Assert.Equal(2, operate.GetAllMimeMessage(user, "inbox").Count);
        }

        [Fact]
        public async Task SendDeliversTheMessageWithItsAttachmentAndAMissingOneIsReported()
        {
            string attachment = TestFolder.File("invoice.txt", "total: 42");
            MimeMessage message = MessageTool.CreateMessage("<p>See attached</p>", "Invoice", "sender@gmail.com",
                new List<string> { "receiver@gmail.com" }, new List<string>(), new List<string> { attachment });

            // A successful send reports exactly one notice through infos, and the receiver's inbox
            // on GmailStandIn must hold the message with the attachment's file name.
            bool sent = await gmails.SendMessageAsync("sender@gmail.com", GmailStandIn.Password, message, CancellationToken.None, errors.Add, infos.Add);

            Assert.True(sent);
            Assert.Empty(errors);
            Assert.Equal(new[] { "Send success." }, infos);
            MimeMessage delivered = standIn.Inbox("receiver@gmail.com").Single(m => m.Subject == "Invoice");
            Assert.Equal("invoice.txt", ((MimePart)delivered.Attachments.Single()).FileName);

            // An attachment that is gone stops the message instead of leaving it and the ones after it out.
            Assert.Throws<FileNotFoundException>(() => MessageTool.CreateMessage("<p>See attached</p>", "Invoice", "sender@gmail.com",
                new List<string> { "receiver@gmail.com" }, new List<string>(), new List<string> { Path.Combine(TestFolder.Path, "gone.txt"), attachment }));
        }

        [Fact]
        public async Task WrongPasswordIsRefusedOnReceiveAndSend()
        {
            const string user = "wrong@gmail.com";
            Save(user);
            // One unseen message is seeded, so the wrong password, not an empty inbox, is why
            // nothing is received.
            standIn.Seed(user, false);

            // The refused login returns an empty list with a single error and writes no file or
            // index entry; the send that follows adds a second error and returns false.
            List<MimeMessage> received = await gmails.ReceiveMailAsync(user, "not-the-password", CancellationToken.None, errors.Add);

            Assert.Empty(received);
            Assert.Single(errors);
            Assert.Empty(Directory.GetFiles(Path.Combine(TestFolder.Path, user, "inbox")));
            Assert.Empty(operate.GetAllMimeMessage(user, "inbox"));

            MimeMessage message = MessageTool.CreateMessage("hi", "Refused", user, new List<string> { "receiver@gmail.com" }, new List<string>(), new List<string>());
            Assert.False(await gmails.SendMessageAsync(user, "not-the-password", message, CancellationToken.None, errors.Add));
            Assert.Equal(2, errors.Count);
            Assert.DoesNotContain(standIn.Inbox("receiver@gmail.com"), m => m.Subject == "Refused");
        }
    }
}
