/*
 * Checks the SQLite store through DBOperate and the lower-level DataBase. Accounts are inserted,
 * found, listed with their passwords given back in clear, and deleted, while the raw Users rows
 * and the database file on disk show neither the plain password nor the SQLite header. A second
 * test drives the message index for one user and folder through insert, read state, star, exact
 * subject lookup and delete. The database file is shared with the other test classes, so each test
 * filters or keys on its own addresses.
 */
using System.Data.SQLite;
using System.IO;
using System.Linq;
using System.Text;
using MailClient.DB;
using MailClient.Model;
using Xunit;

namespace MailClient.Tests
{
    public class DataBaseTests
    {
        /// <summary>
        /// Read only to locate UserInfo.sqlite; touching TestFolder.Path also moves the current
        /// directory there before any DBOperate is built.
        /// </summary>
        private readonly string folder = TestFolder.Path;

        private static AccountModel Account(string address, string password, EnumMailType type)
        {
            return new AccountModel { UserName = address, MailAccountName = address, MailPassword = password, MailType = type };
        }

        private static MimeMessageModel Message(string id, string subject)
        {
            // A fresh entry is Visible in MessageState, which the unread query returns, and Hidden
            // in Messageimportant, which means not starred.
            return new MimeMessageModel { Messageid = id, MessageSubject = subject, MessageState = "Visible", Messageimportant = "Hidden", MessageLable = "" };
        }

        [Fact]
        public void AccountsAreSavedWithEncryptedPasswordsListedAndDeleted()
        {
            DBOperate operate = new DBOperate();
            AccountModel gmail = Account("accounts-gmail@gmail.com", "gmail-secret", EnumMailType.Gmail);
            AccountModel yahoo = Account("accounts-yahoo@yahoo.com", "yahoo-secret", EnumMailType.Yahoo);
            operate.InsertUsers(gmail);
            operate.InsertUsers(yahoo);

            Assert.True(operate.QueryUserIsSave(gmail));
            Assert.False(operate.QueryUserIsSave(Account("nobody@gmail.com", "x", EnumMailType.Gmail)));
            // Other classes add accounts to the same file, so only this test's prefixed addresses
            // are compared, sorted so the Gmail one comes first.
            var saved = operate.SelectAllUsers().Where(a => a.MailAccountName.StartsWith("accounts-")).OrderBy(a => a.MailAccountName).ToList();
            Assert.Equal(new[] { "gmail-secret", "yahoo-secret" }, saved.Select(a => a.MailPassword));
            Assert.Equal(new[] { EnumMailType.Gmail, EnumMailType.Yahoo }, saved.Select(a => a.MailType).ToArray());

            DataBase dataBase = new DataBase();
            SQLiteConnection connection = dataBase.ConnectDB("UserInfo");
            dataBase.OpenConnectDB(connection);
            // Reading Users directly through DataBase skips DBOperate, so the password column is
            // seen as stored and must not hold the clear text.
            var rows = dataBase.GetALLAccount("select * from Users;", connection);
            dataBase.CloseConnectDB(connection);
            Assert.DoesNotContain(rows, a => a.MailPassword.Contains("secret"));

            // A row that cannot be read is an error, not an empty list of accounts.
            AccountModel unreadable = Account("accounts-unreadable@mail.com", "", EnumMailType.Gmail);
            operate.InsertUsers(unreadable);
            dataBase.OpenConnectDB(connection);
            // A MailType value outside the enum makes this row unreadable; SelectAllUsers must
            // throw ArgumentException rather than skip it. The row is then deleted so later
            // listings work again.
            dataBase.ExecuteNonQuery("update Users set MailType = 'Unknown' where MailAccountName = 'accounts-unreadable@mail.com';", connection);
            dataBase.CloseConnectDB(connection);
            Assert.Throws<System.ArgumentException>(() => operate.SelectAllUsers());
            operate.DelUsers(unreadable);

            operate.DelUsers(gmail);
            Assert.False(operate.QueryUserIsSave(gmail));
            Assert.True(operate.QueryUserIsSave(yahoo));

            // A plain SQLite file begins with this 15-character ASCII header, so a mismatch shows
            // the file is not kept as plain SQLite.
            byte[] head = File.ReadAllBytes(Path.Combine(folder, "UserInfo.sqlite")).Take(15).ToArray();
            Assert.NotEqual("SQLite format 3", Encoding.ASCII.GetString(head));
        }

        [Fact]
        public void MessageIndexKeepsStateStarAndSubjects()
        {
            const string user = "index@gmail.com";
            DBOperate operate = new DBOperate();
            operate.InsertUsers(Account(user, "pw", EnumMailType.Gmail));
            operate.InsertMimeMessage(Message("id1", "First"), user, "inbox");
            operate.InsertMimeMessage(Message("id2", "会议通知：明天下午三点"), user, "inbox");
            operate.InsertMimeMessage(Message("id3", "Third"), user, "inbox");

            Assert.Equal(new[] { "First", "会议通知：明天下午三点", "Third" }, operate.GetAllMimeMessage(user, "inbox").Select(m => m.MessageSubject));

            // Only the id of the passed model selects the entry, so the subject can be null;
            // Hidden marks id2 as read, which leaves id1 and id3 unread in insertion order.
            operate.UpdateMimeMessageStateById(Message("id2", null), user, "inbox", "Hidden");
            Assert.Equal(new[] { "id1", "id3" }, operate.GetUnReadMimeMessage(user, "inbox").Select(m => m.Messageid));
            Assert.Equal("id2", operate.GetReadMimeMessage(user, "inbox").Single().Messageid);

            // Setting Messageimportant to Visible stars id3 only, and the others keep the Hidden
            // they were inserted with.
            operate.UpdateMimeImportantMessageById(Message("id3", null), "Visible", user, "inbox");
            Assert.Equal(new[] { "Hidden", "Hidden", "Visible" }, operate.GetAllMimeMessage(user, "inbox").Select(m => m.Messageimportant));

            // The whole subject must match: the full non-ASCII subject finds id2, and its leading
            // part alone finds nothing.
            Assert.Equal("id2", operate.QueryMessageBySubject(user, "inbox", "会议通知：明天下午三点").Single().Messageid);
            Assert.Empty(operate.QueryMessageBySubject(user, "inbox", "会议通知"));

            operate.DeleteMessageById(user, "inbox", "id1");
            Assert.Equal(new[] { "id2", "id3" }, operate.GetAllMimeMessage(user, "inbox").Select(m => m.Messageid));
        }
    }
}
