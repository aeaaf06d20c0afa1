/*
 * Keeps each mail account's local data in a password-protected SQLite file named after the account
 * under MessageTool.GetPath(), with the password generated once and stored in a DPAPI-protected
 * key file in the same folder. Every method that creates or connects to a database builds its
 * connection string through BuildEncryptedConnectionString, which reads and decrypts that key file
 * again on each call. ConnectDB returns an unopened connection. The table-creation methods open it
 * if needed and close it on normal return, while ExecuteNonQuery and the reader methods expect the
 * caller to have opened it. The reader methods run whatever SQL they are given and map each row
 * into account or message models.
 */
using MailKit;
using MimeKit;
using MailKit.Net.Imap;
using MailKit.Search;
using MimeKit.Encodings;
using MimeKit.Utils;
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using MailClient.Model;
using System.Data.SQLite;

namespace MailClient.DB
{
    /// <summary>
    /// 数据库设计：
    /// 两个db,分别存储 账户配置 以及 account 到 email 的映射，映射到email 后可以方便 Fetch email
    /// </summary>
    public class DataBase
    {
        /// <summary>
        /// Static and computed once when the type is first used, so every instance and every
        /// database file shares one key file, and GetPath() is evaluated only that once.
        /// </summary>
        private static readonly string DbKeyFilePath = Path.Combine(Tool.MessageTool.GetPath(), "dbkey.bin");

        /// <summary>
        /// 打开/创建加密数据库的连接字符串。
        /// 密码从 DPAPI 加密文件中读取;若文件不存在则自动生成高强度随机密码并保存。
        /// </summary>
        /// <returns></returns>
        private static string GetDbPassword()
        {
            // An existing key file always wins and no new password is made. If Unprotect cannot
            // decrypt it, for example under another Windows user, the exception propagates to
            // whoever is building a connection string.
            if (File.Exists(DbKeyFilePath))
            {
                var encrypted = File.ReadAllBytes(DbKeyFilePath);
                // CurrentUser scope ties decryption to the Windows user account that wrote the
                // file, and the null entropy argument means no extra secret is mixed in.
                var plainBytes = System.Security.Cryptography.ProtectedData.Unprotect(
                    encrypted, null, System.Security.Cryptography.DataProtectionScope.CurrentUser);
                // The decrypted bytes are the UTF-8 form of the Base64 text written on first use,
                // so both branches return the same kind of string.
                return Encoding.UTF8.GetString(plainBytes);
            }

            // 首次使用：生成高强度随机密码（32 字节 Base64）并用 DPAPI 加密保存
            var raw = new byte[32];
            // 32 random bytes from the cryptographic generator become the password. Base64 turns
            // them into 44 characters: 10 full 3-byte groups plus one group of 2 bytes, padded
            // with a single '='.
            using (var rng = System.Security.Cryptography.RandomNumberGenerator.Create())
                rng.GetBytes(raw);
            var password = Convert.ToBase64String(raw);

            var encryptedNew = System.Security.Cryptography.ProtectedData.Protect(
                Encoding.UTF8.GetBytes(password), null,
                System.Security.Cryptography.DataProtectionScope.CurrentUser);

            // The folder is created first so that a first run, before anything else has made the
            // directory, does not fail when writing the key.
            var dir = Path.GetDirectoryName(DbKeyFilePath);
            if (!string.IsNullOrEmpty(dir) && !Directory.Exists(dir))
                Directory.CreateDirectory(dir);
            // The key is saved before the password is returned, so a database encrypted with it
            // can be reopened on later runs. If this write throws, no database has used the new
            // password yet.
            File.WriteAllBytes(DbKeyFilePath, encryptedNew);

            return password;
        }

        /// <summary>
        /// Each call goes through GetDbPassword, which means a file read and a DPAPI call every
        /// time. Pooling=True lets a closed connection be reused for the same connection string.
        /// </summary>
        private static string BuildEncryptedConnectionString(string dbPath)
        {
            return "Data Source=" + dbPath + ";Password=" + GetDbPassword() + ";Pooling=True;";
        }

        /// <summary>
        /// 创建用户信息数据库
        /// </summary>
        /// <param name="mailAccountName"></param>
        public void CreateUserInfoDataBase(string mailAccountName)
        {
            // The file name is the account name plus ".sqlite". CreateUserMessageDataBase and
            // ConnectDB use the same path, so whichever runs first creates the file the others
            // then use.
            string db_path = Path.Combine(Tool.MessageTool.GetPath(), mailAccountName + ".sqlite");
            if(!File.Exists(db_path))
            {
                // Runs only when the file is absent. An existing file is left as it is, and its
                // password is not checked here. CreateFile makes an empty file, which is then
                // opened under the stored password.
                SQLiteConnection.CreateFile(db_path);
                using (SQLiteConnection con = new SQLiteConnection(BuildEncryptedConnectionString(db_path)))
                {
                    con.Open();
                    using (var cmd = con.CreateCommand())
                    {
                        // Writing user_version puts a value into the database header, so the new
                        // file is written through the password-bearing connection instead of
                        // staying zero-length.
                        cmd.CommandText = "PRAGMA user_version = 1;";
                        cmd.ExecuteNonQuery();
                    }
                }
            }
        }

        /// <summary>
        /// 创建用户信息表
        /// </summary>
        /// <param name="db"></param>
        public void CreateUserinfoTable(SQLiteConnection db)
        {
            // Opens the connection only if it is not already open. The CloseConnectDB at the end
            // closes it either way, so callers receive it closed even if they passed it in open.
            if (db.State != System.Data.ConnectionState.Open)
            {
                OpenConnectDB(db);
            }
            // "if not exists" makes repeated calls harmless. The table has no key or unique
            // constraint, so nothing here prevents two rows with the same MailAccountName.
            string sql = "create table if not exists Users(" + 
                         "UserName text," + 
                         "MailAccountName text," + 
                         "MailPassword text," + 
                         "MailType text)";
            ExecuteNonQuery(sql, db);
            CloseConnectDB(db);
        }

        /// <summary>
        /// 创建用户信件信息数据库
        /// </summary>
        /// <param name="mailAccountName"></param>
        public void CreateUserMessageDataBase(string mailAccountName)
        {
            // Same file path as CreateUserInfoDataBase, so user-info and message tables end up in
            // one file when both are called with the same account name.
            string db_path = Path.Combine(Tool.MessageTool.GetPath(), mailAccountName + ".sqlite");
            if (!File.Exists(db_path))
            {
                SQLiteConnection.CreateFile(db_path);
                using (SQLiteConnection con = new SQLiteConnection(BuildEncryptedConnectionString(db_path)))
                {
                    con.Open();
                    using (var cmd = con.CreateCommand())
                    {
                        cmd.CommandText = "PRAGMA user_version = 1;";
                        cmd.ExecuteNonQuery();
                    }
                }
            }
        }

        /// <summary>
        /// 创建用户信件信息表
        /// 四个表：收件箱，发件箱，垃圾箱，草稿箱
        /// </summary>
        /// <param name="db"></param>
        public void CreateUserMessageTable(SQLiteConnection db)
        {
            // Same open-then-close pattern as CreateUserinfoTable: the connection is left closed
            // afterwards.
            if (db.State != System.Data.ConnectionState.Open)
            {
                OpenConnectDB(db);
            }

            // Builds four tables with identical columns. Messageid is the primary key of each, so
            // an id can appear at most once per table, but the same id may sit in several tables.
            // The table names match the four folders Gmails.EnsureDirectories creates.
            string sql = "";
            sql += "create table if not exists inbox(" + 
                   "Messageid text primary key," + 
                   "MessageSubject text," + 
                   "MessageState text," + 
                   "Messageimportant text," + 
                   "MessageLable text);";
            sql += "create table if not exists outbox(" +
                   "Messageid text primary key," + 
                   "MessageSubject text," + 
                   "MessageState text," + 
                   "Messageimportant text," + 
                   "MessageLable text);";
            sql += "create table if not exists junk(" +
                   "Messageid text primary key," + 
                   "MessageSubject text," + 
                   "MessageState text," + 
                   "Messageimportant text," + 
                   "MessageLable text);";
            sql += "create table if not exists drafts(" +
                   "Messageid text primary key," + 
                   "MessageSubject text," + 
                   "MessageState text," + 
                   "Messageimportant text," + 
                   "MessageLable text);";
            // All four CREATE statements go in one command text, and SQLiteCommand runs them one
            // after another.
            ExecuteNonQuery(sql, db);

            CloseConnectDB(db);
        }

        /// <summary>
        /// 连接数据库
        /// </summary>
        /// <param name="mailAccountName"></param>
        /// <returns></returns>
        public SQLiteConnection ConnectDB(string mailAccountName)
        {
            // Creates and initializes the file exactly as the Create*DataBase methods do when it
            // is missing, so connecting to a new account also creates its database.
            string db_path = Path.Combine(Tool.MessageTool.GetPath(), mailAccountName + ".sqlite");
            if (!File.Exists(db_path))
            {
                SQLiteConnection.CreateFile(db_path);
                using (SQLiteConnection con = new SQLiteConnection(BuildEncryptedConnectionString(db_path)))
                {
                    con.Open();
                    using (var cmd = con.CreateCommand())
                    {
                        cmd.CommandText = "PRAGMA user_version = 1;";
                        cmd.ExecuteNonQuery();
                    }
                }
            }

            // The returned connection is not opened. The caller owns it and must open it
            // (OpenConnectDB) before running SQL, then close or dispose it.
            return new SQLiteConnection(BuildEncryptedConnectionString(db_path));
        }

        /// <summary>
        /// 关闭数据库
        /// </summary>
        /// <param name="db"></param>
        public void CloseConnectDB(SQLiteConnection db)
        {
            // Tolerates null and an already-closed connection. OpenConnectDB below does not accept
            // null.
            if (db != null && db.State != System.Data.ConnectionState.Closed)
            {
                db.Close();
            }
        }

        /// <summary>
        /// 打开数据库
        /// </summary>
        /// <param name="db"></param>
        public void OpenConnectDB(SQLiteConnection db)
        {
            // Opening only when not already open lets the table-creation methods call this on a
            // connection the caller may have opened.
            if (db.State != System.Data.ConnectionState.Open)
            {
                db.Open();
            }
        }

        /// <summary>
        /// 执行 非 query 语句
        /// </summary>
        /// <param name="sql"></param>
        /// <param name="db"></param>
        /// <returns></returns>
        public int ExecuteNonQuery(string sql, SQLiteConnection db)
        {
            // Runs the SQL exactly as given on the supplied connection, which must already be
            // open, and returns the provider's affected-row count.
            using(SQLiteCommand cmd = new SQLiteCommand(sql, db))
            {
                return cmd.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// 查询账户信息
        /// </summary>
        /// <param name="sql"></param>
        /// <param name="db"></param>
        public List<AccountModel> GetALLAccount(string sql, SQLiteConnection db)
        {
            // Returns an empty list when the query yields no rows.
            List<AccountModel> accountModels = new List<AccountModel>();
            using (SQLiteCommand command = new SQLiteCommand(sql, db))
            {
                using (SQLiteDataReader dataReader = command.ExecuteReader())
                {
                    while (dataReader.Read())
                    {
                        AccountModel accountModel = new AccountModel();
                        // A NULL column yields DBNull, whose ToString() is the empty string, so
                        // text fields come back as "" rather than null.
                        accountModel.UserName = dataReader["UserName"].ToString();
                        accountModel.MailAccountName = dataReader["MailAccountName"].ToString();
                        accountModel.MailPassword = dataReader["MailPassword"].ToString();
                        // Parsing ignores case, so stored text that differs from an enum member
                        // name only in capitalization still matches. Text that names no member,
                        // including the "" a NULL column gives, makes Enum.Parse throw, and the
                        // whole call fails with no partial list.
                        accountModel.MailType = (EnumMailType)System.Enum.Parse(typeof(EnumMailType), dataReader["MailType"].ToString(), true);
                        accountModels.Add(accountModel);
                    }
                }
            }
            return accountModels;
        }

        /// <summary>
        /// 查询邮箱信息
        /// </summary>
        /// <param name="sql"></param>
        /// <param name="db"></param>
        public List<MimeMessageModel> GetALLMimeMessage(string sql, SQLiteConnection db)
        {
            // Reads the five columns shared by all four folder tables, so the SQL may select from
            // any of them. Each value, after DBNull becomes "", passes through
            // MessageTool.UnicodeToString.
            List<MimeMessageModel> mailMessageModels = new List<MimeMessageModel>();
            using (SQLiteCommand command = new SQLiteCommand(sql, db))
            {
                using (SQLiteDataReader dataReader = command.ExecuteReader())
                {
                    while (dataReader.Read())
                    {
                        MimeMessageModel mailMessageModel = new MimeMessageModel();
                        mailMessageModel.Messageid = Tool.MessageTool.UnicodeToString(dataReader["Messageid"].ToString());
                        mailMessageModel.MessageSubject = Tool.MessageTool.UnicodeToString(dataReader["MessageSubject"].ToString());
                        mailMessageModel.MessageState = Tool.MessageTool.UnicodeToString(dataReader["MessageState"].ToString());
                        mailMessageModel.Messageimportant = Tool.MessageTool.UnicodeToString(dataReader["Messageimportant"].ToString());
                        mailMessageModel.MessageLable = Tool.MessageTool.UnicodeToString(dataReader["MessageLable"].ToString());
                        mailMessageModels.Add(mailMessageModel);
                    }
                }
            }
            return mailMessageModels;
        }

        /// <summary>
        /// 获取已读信件
        /// </summary>
        /// <param name="sql"></param>
        /// <param name="db"></param>
        /// <returns></returns>
        public List<MimeMessageModel> GetReadMimeMessage(string sql, SQLiteConnection db)
        {
            // The row mapping is the same as GetALLMimeMessage. Which messages count as read
            // depends entirely on the WHERE clause in the SQL passed in.
            List<MimeMessageModel> mailMessageModels = new List<MimeMessageModel>();
            using (SQLiteCommand command = new SQLiteCommand(sql, db))
            {
                using (SQLiteDataReader dataReader = command.ExecuteReader())
                {
                    while (dataReader.Read())
                    {
                        MimeMessageModel mailMessageModel = new MimeMessageModel();
                        mailMessageModel.Messageid = Tool.MessageTool.UnicodeToString(dataReader["Messageid"].ToString());
                        mailMessageModel.MessageSubject = Tool.MessageTool.UnicodeToString(dataReader["MessageSubject"].ToString());
                        mailMessageModel.MessageState = Tool.MessageTool.UnicodeToString(dataReader["MessageState"].ToString());
                        mailMessageModel.Messageimportant = Tool.MessageTool.UnicodeToString(dataReader["Messageimportant"].ToString());
                        mailMessageModel.MessageLable = Tool.MessageTool.UnicodeToString(dataReader["MessageLable"].ToString());
                        mailMessageModels.Add(mailMessageModel);
                    }
                }
            }
            return mailMessageModels;
        }

        /// <summary>
        /// 获取未读信件
        /// </summary>
        /// <param name="sql"></param>
        /// <param name="db"></param>
        /// <returns></returns>
        public List<MimeMessageModel> GetUnReadMimeMessage(string sql, SQLiteConnection db)
        {
            // Same mapping again. The SQL passed in must do the selection of unread rows.
            List<MimeMessageModel> mailMessageModels = new List<MimeMessageModel>();
            using (SQLiteCommand command = new SQLiteCommand(sql, db))
            {
                using (SQLiteDataReader dataReader = command.ExecuteReader())
                {
                    while (dataReader.Read())
                    {
                        MimeMessageModel mailMessageModel = new MimeMessageModel();
                        mailMessageModel.Messageid = Tool.MessageTool.UnicodeToString(dataReader["Messageid"].ToString());
                        mailMessageModel.MessageSubject = Tool.MessageTool.UnicodeToString(dataReader["MessageSubject"].ToString());
                        mailMessageModel.MessageState = Tool.MessageTool.UnicodeToString(dataReader["MessageState"].ToString());
                        mailMessageModel.Messageimportant = Tool.MessageTool.UnicodeToString(dataReader["Messageimportant"].ToString());
                        mailMessageModel.MessageLable = Tool.MessageTool.UnicodeToString(dataReader["MessageLable"].ToString());
                        mailMessageModels.Add(mailMessageModel);
                    }
                }
            }
            return mailMessageModels;
        }

        /// <summary>
        /// 从数据库中查询 subject 满足 sql 要求的
        /// </summary>
        /// <param name="sql"></param>
        /// <param name="db"></param>
        /// <returns></returns>
        public List<MimeMessageModel> QueryMessageBySubject(string sql, SQLiteConnection db)
        {
            // The subject matching lives wholly in the SQL argument, and the rows are mapped like
            // the other message readers.
            List<MimeMessageModel> mailMessageModels = new List<MimeMessageModel>();
            using (SQLiteCommand command = new SQLiteCommand(sql, db))
            {
                using (SQLiteDataReader dataReader = command.ExecuteReader())
                {
                    while (dataReader.Read())
                    {
                        MimeMessageModel mailMessageModel = new MimeMessageModel();
                        mailMessageModel.Messageid = Tool.MessageTool.UnicodeToString(dataReader["Messageid"].ToString());
                        mailMessageModel.MessageSubject = Tool.MessageTool.UnicodeToString(dataReader["MessageSubject"].ToString());
                        mailMessageModel.MessageState = Tool.MessageTool.UnicodeToString(dataReader["MessageState"].ToString());
                        mailMessageModel.Messageimportant = Tool.MessageTool.UnicodeToString(dataReader["Messageimportant"].ToString());
                        mailMessageModel.MessageLable = Tool.MessageTool.UnicodeToString(dataReader["MessageLable"].ToString());
                        mailMessageModels.Add(mailMessageModel);
                    }
                }
            }
            return mailMessageModels;
        }

        /// <summary>
        /// 检查账户是否已经存储到数据库里了
        /// </summary>
        /// <param name="sql"></param>
        /// <param name="db"></param>
        /// <returns></returns>
        public List<AccountModel> QueryAccountIsSave(string sql, SQLiteConnection db)
        {
            // An empty list means no row matched the SQL passed in. The mapping, including the
            // Enum.Parse failure on an unknown MailType, is the same as GetALLAccount.
            List<AccountModel> accountModels = new List<AccountModel>();

            using (SQLiteCommand cmd = new SQLiteCommand(sql, db))
            {
                using (SQLiteDataReader dataReader = cmd.ExecuteReader())
                {
                    while (dataReader.Read())
                    {
                        AccountModel accountModel = new AccountModel();

                        accountModel.UserName = dataReader["UserName"].ToString();
                        accountModel.MailAccountName = dataReader["MailAccountName"].ToString();
                        accountModel.MailPassword = dataReader["MailPassword"].ToString();
                        accountModel.MailType = (EnumMailType)System.Enum.Parse(typeof(EnumMailType), dataReader["MailType"].ToString(), true);

                        accountModels.Add(accountModel);
                    }
                }
            }

            return accountModels;
        }
    }
}
