/*
 * Stores mail accounts and per-account message lists in SQLite through the DataBase helper.
 * Account rows live in a Users table reached by ConnectDB("UserInfo"), with passwords encrypted by
 * DPAPI for the current Windows user and stored as base64. Message rows live in a table named by
 * the caller, reached by ConnectDB with the account's mail name. Message fields pass through
 * MessageTool.StringToUnicode before they are written or matched and come back through
 * UnicodeToString, so every filter compares encoded values. Each method opens its own connection
 * and closes it in a finally block, and the constructor makes sure the Users table exists before
 * any of them runs.
 */
using MailClient.Model;
using MailClient.Tool;
using System;
using System.Collections.Generic;
using System.Data.SQLite;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace MailClient.DB
{
    public class DBOperate
    {
        /// <summary>
        /// Single helper instance that hands out connections and creates tables; each method asks
        /// it for a new connection.
        /// </summary>
        private readonly DataBase DBHelper = new DataBase();

        public DBOperate()
        {
            // Runs on construction so every later Users query and insert finds the table.
            DBHelper.CreateUserinfoTable(DBHelper.ConnectDB("UserInfo"));
        }

        /// <summary>
        /// Table names cannot be SQL parameters, so they are spliced inside square brackets;
        /// doubling ']' keeps a name such as a]b whole as [a]]b]. A null name becomes empty.
        /// </summary>
        private static string EscapeTableName(string tablename)
        {
            return (tablename ?? string.Empty).Replace("]", "]]");
        }

        /// <summary>
        /// Null or empty passwords are returned unchanged and so stored unencrypted. Any other
        /// password becomes base64 of the DPAPI ciphertext, which only the same Windows user can
        /// decrypt.
        /// </summary>
        private static string ProtectPassword(string password)
        {
            if (string.IsNullOrEmpty(password))
            {
                return password;
            }
            byte[] cipherBytes = ProtectedData.Protect(
                Encoding.UTF8.GetBytes(password),
                null,
                DataProtectionScope.CurrentUser);
            return Convert.ToBase64String(cipherBytes);
        }

        /// <summary>
        /// Reverses ProtectPassword. Text that is not base64, or that DPAPI cannot decrypt (for
        /// example under another Windows user), is returned exactly as stored instead of throwing,
        /// so such a row comes back with its raw column value as the password.
        /// </summary>
        private static string UnprotectPassword(string stored)
        {
            if (string.IsNullOrEmpty(stored))
            {
                return stored;
            }
            try
            {
                byte[] plainBytes = ProtectedData.Unprotect(
                    Convert.FromBase64String(stored),
                    null,
                    DataProtectionScope.CurrentUser);
                return Encoding.UTF8.GetString(plainBytes);
            }
            catch (FormatException)
            {
                return stored;
            }
            catch (CryptographicException)
            {
                return stored;
            }
        }

        /// <summary>
        /// 根据邮箱账号查询Users表是否有记录
        /// </summary>
        public bool QueryUserIsSave(AccountModel account)
        {
            bool result = false;
            SQLiteConnection connection = DBHelper.ConnectDB("UserInfo");
            // The connection is opened before the try, so the finally closes only a connection
            // that was opened; a failure while opening propagates with nothing to close.
            DBHelper.OpenConnectDB(connection);

            try
            {
                string sql = "select * from Users where MailAccountName = @mail;";
                using (var cmd = new SQLiteCommand(sql, connection))
                {
                    cmd.Parameters.AddWithValue("@mail", account.MailAccountName);
                    using (SQLiteDataReader reader = cmd.ExecuteReader())
                    {
                        // One matching row is enough for true; extra duplicate rows change
                        // nothing.
                        if (reader.Read())
                        {
                            result = true;
                        }
                    }
                }
            }
            finally
            {
                DBHelper.CloseConnectDB(connection);
            }

            return result;
        }

        /// <summary>
        /// 插入Users表数据
        /// </summary>
        public void InsertUsers(AccountModel account)
        {
            SQLiteConnection connection = DBHelper.ConnectDB("UserInfo");
            DBHelper.OpenConnectDB(connection);

            try
            {
                // Table and column names are fixed text, and every value goes in as a parameter.
                string sql = "insert into Users (UserName, MailAccountName, MailPassword, MailType) values (@uname, @mail, @pwd, @type);";
                using (var cmd = new SQLiteCommand(sql, connection))
                {
                    cmd.Parameters.AddWithValue("@uname", account.UserName);
                    cmd.Parameters.AddWithValue("@mail", account.MailAccountName);
                    // The password is encrypted before it is stored, which SelectAllUsers reverses
                    // on read.
                    cmd.Parameters.AddWithValue("@pwd", ProtectPassword(account.MailPassword));
                    // MailType is stored as the enum member name, e.g. Gmail, not as its number.
                    cmd.Parameters.AddWithValue("@type", account.MailType.ToString());
                    cmd.ExecuteNonQuery();
                }
            }
            finally
            {
                DBHelper.CloseConnectDB(connection);
            }
            // Runs only after the insert succeeded, because an exception from the insert leaves
            // the method before this line. It prepares the message storage reached through the
            // account's mail name.
            DBHelper.CreateUserMessageTable(DBHelper.ConnectDB(account.MailAccountName));
        }

        /// <summary>
        /// 根据邮箱账号删除Users表记录
        /// </summary>
        public void DelUsers(AccountModel account)
        {
            SQLiteConnection connection = DBHelper.ConnectDB("UserInfo");
            DBHelper.OpenConnectDB(connection);

            try
            {
                // Deletes only from Users; the account's message storage is not touched here.
                string sql = "DELETE FROM Users WHERE MailAccountName = @mail";
                using (var cmd = new SQLiteCommand(sql, connection))
                {
                    cmd.Parameters.AddWithValue("@mail", account.MailAccountName);
                    cmd.ExecuteNonQuery();
                }
            }
            finally
            {
                DBHelper.CloseConnectDB(connection);
            }
        }

        /// <summary>
        /// 查询所有记录
        /// </summary>
        public List<AccountModel> SelectAllUsers()
        {
            List<AccountModel> accountModels = new List<AccountModel>();
            SQLiteConnection connection = DBHelper.ConnectDB("UserInfo");
            DBHelper.OpenConnectDB(connection);

            try
            {
                string sql = "select * from Users;";
                // GetALLAccount returns raw column values, so the passwords are decrypted
                // afterwards, in place, one model at a time.
                accountModels = DBHelper.GetALLAccount(sql, connection);
                foreach (AccountModel model in accountModels)
                {
                    model.MailPassword = UnprotectPassword(model.MailPassword);
                }
            }
            finally
            {
                DBHelper.CloseConnectDB(connection);
            }

            return accountModels;
        }

        /// <summary>
        /// 以邮件用户名为标签，插入邮件本身数据
        /// </summary>
        public void InsertMimeMessage(MimeMessageModel mime, string AccountMailName, string tablename)
        {
            // All five fields are encoded before the insert. The update, query and delete methods
            // encode their match values the same way, so a row is found only through encoded
            // comparisons.
            string id = MessageTool.StringToUnicode(mime.Messageid);
            string subject = MessageTool.StringToUnicode(mime.MessageSubject);
            string state = MessageTool.StringToUnicode(mime.MessageState);
            string important = MessageTool.StringToUnicode(mime.Messageimportant);
            string label = MessageTool.StringToUnicode(mime.MessageLable);
            SQLiteConnection connection = DBHelper.ConnectDB(AccountMailName);
            DBHelper.OpenConnectDB(connection);

            try
            {
                // Only the escaped table name is spliced into the SQL; the five values are bound
                // as parameters.
                string sql = "insert into [" + EscapeTableName(tablename) + "] (Messageid, MessageSubject, MessageState, Messageimportant, MessageLable) values (@id, @subject, @state, @important, @label);";
                using (var cmd = new SQLiteCommand(sql, connection))
                {
                    cmd.Parameters.AddWithValue("@id", id);
                    cmd.Parameters.AddWithValue("@subject", subject);
                    cmd.Parameters.AddWithValue("@state", state);
                    cmd.Parameters.AddWithValue("@important", important);
                    cmd.Parameters.AddWithValue("@label", label);
                    cmd.ExecuteNonQuery();
                }
            }
            finally
            {
                DBHelper.CloseConnectDB(connection);
            }
        }

        //更新邮件是否已读
        public void UpdateMimeMessageStateById(MimeMessageModel mime, string AccountMailName, string tablename, string State)
        {
            // The state is stored exactly as passed, after encoding. GetReadMimeMessage and
            // GetUnReadMimeMessage return only rows whose state is Hidden or Visible.
            string state = MessageTool.StringToUnicode(State);
            string id = MessageTool.StringToUnicode(mime.Messageid);
            SQLiteConnection connection = DBHelper.ConnectDB(AccountMailName);
            DBHelper.OpenConnectDB(connection);

            try
            {
                // Updates every row with the given Messageid; if none matches, nothing changes and
                // no error is raised.
                string sql = "update [" + EscapeTableName(tablename) + "] set MessageState = @state where Messageid = @id;";
                using (var cmd = new SQLiteCommand(sql, connection))
                {
                    cmd.Parameters.AddWithValue("@state", state);
                    cmd.Parameters.AddWithValue("@id", id);
                    cmd.ExecuteNonQuery();
                }
            }
            finally
            {
                DBHelper.CloseConnectDB(connection);
            }
        }

        //更新邮件是否星标
        public void UpdateMimeImportantMessageById(MimeMessageModel mime, string ImportantState, string AccountMailName, string tablename)
        {
            // Unlike the read-state update, this method takes the state argument before the
            // account and table names, so callers must keep that order.
            string state = MessageTool.StringToUnicode(ImportantState);
            string id = MessageTool.StringToUnicode(mime.Messageid);
            SQLiteConnection connection = DBHelper.ConnectDB(AccountMailName);
            DBHelper.OpenConnectDB(connection);

            try
            {
                // Every row with the encoded Messageid gets the new Messageimportant value; no row
                // matching is not an error.
                string sql = "update [" + EscapeTableName(tablename) + "] set Messageimportant = @state where Messageid = @id;";
                using (var cmd = new SQLiteCommand(sql, connection))
                {
                    cmd.Parameters.AddWithValue("@state", state);
                    cmd.Parameters.AddWithValue("@id", id);
                    cmd.ExecuteNonQuery();
                }
            }
            finally
            {
                DBHelper.CloseConnectDB(connection);
            }
        }

        //查询邮件的所有信息
        public List<MimeMessageModel> GetAllMimeMessage(string AccountMailName, string tablename)
        {
            List<MimeMessageModel> mimes = new List<MimeMessageModel>();
            SQLiteConnection connection = DBHelper.ConnectDB(AccountMailName);
            DBHelper.OpenConnectDB(connection);

            try
            {
                string sql = "select * from [" + EscapeTableName(tablename) + "];";
                // GetALLMimeMessage decodes the rows for the full list, while the filtered queries
                // below decode each column inline.
                mimes = DBHelper.GetALLMimeMessage(sql, connection);
            }
            finally
            {
                DBHelper.CloseConnectDB(connection);
            }

            return mimes;
        }

        //查询邮件的已阅读信息
        public List<MimeMessageModel> GetReadMimeMessage(string AccountMailName, string tablename)
        {
            // Matches rows whose MessageState equals the encoded "Hidden". GetUnReadMimeMessage
            // uses "Visible", so a row with any other state value is returned by neither method.
            string state = MessageTool.StringToUnicode("Hidden");
            List<MimeMessageModel> mimes = new List<MimeMessageModel>();
            SQLiteConnection connection = DBHelper.ConnectDB(AccountMailName);
            DBHelper.OpenConnectDB(connection);

            try
            {
                string sql = "select * from [" + EscapeTableName(tablename) + "] where MessageState = @state;";
                using (var cmd = new SQLiteCommand(sql, connection))
                {
                    cmd.Parameters.AddWithValue("@state", state);
                    using (SQLiteDataReader reader = cmd.ExecuteReader())
                    {
                        while (reader.Read())
                        {
                            // Each column is read as text and decoded, which reverses the encoding
                            // applied on insert.
                            MimeMessageModel mime = new MimeMessageModel()
                            {
                                Messageid = MessageTool.UnicodeToString(reader["Messageid"].ToString()),
                                MessageSubject = MessageTool.UnicodeToString(reader["MessageSubject"].ToString()),
                                MessageState = MessageTool.UnicodeToString(reader["MessageState"].ToString()),
                                Messageimportant = MessageTool.UnicodeToString(reader["Messageimportant"].ToString()),
                                MessageLable = MessageTool.UnicodeToString(reader["MessageLable"].ToString())
                            };
                            mimes.Add(mime);
                        }
                    }
                }
            }
            finally
            {
                DBHelper.CloseConnectDB(connection);
            }

            return mimes;
        }

        //查询邮件的未阅读信息
        public List<MimeMessageModel> GetUnReadMimeMessage(string AccountMailName, string tablename)
        {
            // Encoded the same way as on insert, so only rows stored with the exact state
            // "Visible" match.
            string state = MessageTool.StringToUnicode("Visible");
            List<MimeMessageModel> mimes = new List<MimeMessageModel>();
            SQLiteConnection connection = DBHelper.ConnectDB(AccountMailName);
            DBHelper.OpenConnectDB(connection);

            try
            {
                string sql = "select * from [" + EscapeTableName(tablename) + "] where MessageState = @state;";
                using (var cmd = new SQLiteCommand(sql, connection))
                {
                    cmd.Parameters.AddWithValue("@state", state);
                    using (SQLiteDataReader reader = cmd.ExecuteReader())
                    {
                        while (reader.Read())
                        {
                            // A NULL column reads as an empty string through ToString before it is
                            // decoded.
                            MimeMessageModel mime = new MimeMessageModel()
                            {
                                Messageid = MessageTool.UnicodeToString(reader["Messageid"].ToString()),
                                MessageSubject = MessageTool.UnicodeToString(reader["MessageSubject"].ToString()),
                                MessageState = MessageTool.UnicodeToString(reader["MessageState"].ToString()),
                                Messageimportant = MessageTool.UnicodeToString(reader["Messageimportant"].ToString()),
                                MessageLable = MessageTool.UnicodeToString(reader["MessageLable"].ToString())
                            };
                            mimes.Add(mime);
                        }
                    }
                }
            }
            finally
            {
                DBHelper.CloseConnectDB(connection);
            }

            return mimes;
        }

        //根据主题查询邮件
        public List<MimeMessageModel> QueryMessageBySubject(string AccountMailName, string tablename, string MessageSubject)
        {
            // The subject is encoded first so it can be compared with the encoded column values.
            string subject = MessageTool.StringToUnicode(MessageSubject);
            List<MimeMessageModel> mimes = new List<MimeMessageModel>();
            SQLiteConnection connection = DBHelper.ConnectDB(AccountMailName);
            DBHelper.OpenConnectDB(connection);

            try
            {
                // Equality on the whole encoded subject; a partial subject finds nothing.
                string sql = "select * from [" + EscapeTableName(tablename) + "] where MessageSubject = @subject;";
                using (var cmd = new SQLiteCommand(sql, connection))
                {
                    cmd.Parameters.AddWithValue("@subject", subject);
                    using (SQLiteDataReader reader = cmd.ExecuteReader())
                    {
                        while (reader.Read())
                        {
                            MimeMessageModel mime = new MimeMessageModel()
                            {
                                Messageid = MessageTool.UnicodeToString(reader["Messageid"].ToString()),
                                MessageSubject = MessageTool.UnicodeToString(reader["MessageSubject"].ToString()),
                                MessageState = MessageTool.UnicodeToString(reader["MessageState"].ToString()),
                                Messageimportant = MessageTool.UnicodeToString(reader["Messageimportant"].ToString()),
                                MessageLable = MessageTool.UnicodeToString(reader["MessageLable"].ToString())
                            };
                            mimes.Add(mime);
                        }
                    }
                }
            }
            finally
            {
                DBHelper.CloseConnectDB(connection);
            }

            return mimes;
        }

        //根据MessageID删除邮件
        public List<MimeMessageModel> DeleteMessageById(string AccountMailName, string tablename, string Messageid)
        {
            // The id is encoded so it matches the form stored by InsertMimeMessage.
            string id = MessageTool.StringToUnicode(Messageid);
            List<MimeMessageModel> mimes = new List<MimeMessageModel>();
            SQLiteConnection connection = DBHelper.ConnectDB(AccountMailName);
            DBHelper.OpenConnectDB(connection);

            try
            {
                // Removes every row whose encoded Messageid matches; no error is raised when none
                // does.
                string sql = "delete from [" + EscapeTableName(tablename) + "] where Messageid = @id;";
                using (var cmd = new SQLiteCommand(sql, connection))
                {
                    cmd.Parameters.AddWithValue("@id", id);
                    cmd.ExecuteNonQuery();
                }
            }
            finally
            {
                DBHelper.CloseConnectDB(connection);
            }

            return mimes;
        }
    }
}
