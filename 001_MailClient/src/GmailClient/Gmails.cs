/*
 * Talks to Gmail's IMAP and SMTP servers over implicit TLS to pull inbox mail into local storage
 * and to send messages. The three receive methods share one flow: make the per-account folder
 * tree, connect and authenticate, open the inbox read-only, and search for all or unseen messages.
 * For each UID they fetch the message and write it as an .eml file under the inbox folder,
 * recording a DBOperate row only when that file is new. Authentication uses either username and
 * password, or an OAuth2 mechanism that can be obtained on demand through GoogleOAuthService with
 * a DPAPI token store. Failures and cancellation go to optional callbacks instead of being thrown,
 * and receive methods return whatever they collected before stopping.
 */
using MailKit;
using MailKit.Net.Imap;
using MailKit.Net.Smtp;
using MailKit.Search;
using MailKit.Security;
using MimeKit;
using MimeKit.Encodings;
using MimeKit.Utils;
using System;
using System.Collections.Generic;
using MailClient.Tool;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using MailClient.Model;
using MailClient.DB;
using MailClient.MailTools;
using MailClient.AuthTools;

namespace MailClient.GmailClient
{
    public class Gmails
    {
        /// <summary>
        /// One DBOperate per Gmails instance, used only to insert a row for each newly saved inbox
        /// message.
        /// </summary>
        public MailClient.DB.DBOperate DBOperaHelper = new MailClient.DB.DBOperate();

        /// <summary>
        /// 确保 email 下的各个文件夹存在
        /// 用异步处理会导致对函数后续的操作无法正常进行
        /// </summary>
        /// <param name="basePath"></param>
        private void EnsureDirectories(string basePath)
        {
            // CreateDirectory also creates missing parent folders. The four subfolder names match
            // the four message tables DataBase creates.
            if (!Directory.Exists(basePath)) Directory.CreateDirectory(basePath);
            string[] dirs = new[] { "inbox", "outbox", "junk", "drafts" };
            foreach (var d in dirs)
            {
                string p = Path.Combine(basePath, d);
                if (!Directory.Exists(p)) Directory.CreateDirectory(p);
            }
        }

        /// <summary>
        /// Null or empty input gets a fresh 32-hex-digit GUID, so such a name never repeats between
        /// runs and the file-exists check cannot match it. Otherwise each character invalid in file
        /// names becomes '_', for example "a/b:c" turns into "a_b_c".
        /// </summary>
        private string SafeFileName(string s)
        {
            if (string.IsNullOrEmpty(s)) return Guid.NewGuid().ToString("N");
            foreach (var c in Path.GetInvalidFileNameChars()) s = s.Replace(c, '_');
            return s;
        }

        /// <summary>
        /// Fetches every inbox message on each call and returns them all, including ones already
        /// saved on disk.
        /// </summary>
        public async Task<List<MimeMessage>> ReceiveMailAsync(string username,
                                                                string password,
                                                                CancellationToken token,
                                                                Action<string> onError = null,
                                                                Action<string> onInfo = null)
        {
            string base_path = Path.Combine(MessageTool.GetPath(), username);
            EnsureDirectories(base_path);
            string inboxPath = Path.Combine(base_path, "inbox");

            List<MimeMessage> result = new List<MimeMessage>();
            using (var client = new ImapClient())
            {
                try
                {
                    // Port 993 with SslOnConnect starts TLS from the first byte, rather than
                    // upgrading with STARTTLS.
                    await client.ConnectAsync("imap.gmail.com", 993, SecureSocketOptions.SslOnConnect, token).ConfigureAwait(false);
                    await client.AuthenticateAsync(username, password, token).ConfigureAwait(false);
                    var inbox = client.Inbox;
                    // Opening read-only selects the folder with IMAP EXAMINE, where fetching a
                    // body does not set the \Seen flag, so the server's read state is left
                    // unchanged.
                    await inbox.OpenAsync(FolderAccess.ReadOnly, token).ConfigureAwait(false);

                    // SearchQuery.All returns every UID in the inbox, and each message is
                    // downloaded in full even when its file already exists. The later check skips
                    // only the write and the database insert.
                    var uids = await inbox.SearchAsync(SearchQuery.All, token).ConfigureAwait(false);
                    foreach (UniqueId uid in uids)
                    {
                        // Checked once per message, between fetches. A cancel during a fetch
                        // surfaces through the token passed to GetMessageAsync.
                        token.ThrowIfCancellationRequested();
                        var message = await inbox.GetMessageAsync(uid, token).ConfigureAwait(false);

                        // message id 间的文件位置会互相覆盖
                        string messageid = message.MessageId != null ? MessageTool.FilterString(message.MessageId) : ("uid_" + uid.Id.ToString());
                        // The id is overwritten before writing, so the saved .eml, the returned
                        // message and the database row all carry the same adjusted id. For
                        // example, a message with no Message-ID header and UID 42 becomes "uid_42"
                        // and is saved as uid_42.eml.
                        message.MessageId = messageid;
                        string fileName = SafeFileName(messageid) + ".eml";
                        string savePath = Path.Combine(inboxPath, fileName);
                        // File existence is the duplicate test, and the database insert depends on
                        // it. If the file exists but its row is missing, the row is not recreated.
                        if (!File.Exists(savePath))
                        {
                            MailClient.MailTools.tools.Write(savePath, message);

                            // 数据库存储的是消息的信息
                            MimeMessageModel mimeMessageModel = new MimeMessageModel();
                            mimeMessageModel.Messageid = messageid;
                            mimeMessageModel.MessageSubject = message.Subject;
                            mimeMessageModel.MessageState = "Visible";
                            mimeMessageModel.Messageimportant = "Hidden";
                            mimeMessageModel.MessageLable = "";
                            DBOperaHelper.InsertMimeMessage(mimeMessageModel, username, "inbox");
                        }

                        // Added whether or not it was newly saved, so the list mirrors the server
                        // search and not just new arrivals.
                        result.Add(message);
                    }

                    // Passing true sends LOGOUT before closing the connection.
                    await client.DisconnectAsync(true, token).ConfigureAwait(false);
                }
                catch (OperationCanceledException)
                {
                    // Returns the messages gathered so far. The ImapClient is disposed by the
                    // using block, with no logout attempted.
                    onInfo?.Invoke("Operation canceled by caller.");
                    return result;
                }
                catch (Exception ex)
                {
                    onError?.Invoke("ReceiveMailAsync failed: " + ex.Message);
                    // Best-effort logout with CancellationToken.None so it runs even if the
                    // original token is cancelled. Any error is swallowed so that only the first
                    // failure is reported.
                    try { if (client.IsConnected) await client.DisconnectAsync(true, CancellationToken.None).ConfigureAwait(false); } catch { }
                    return result;
                }
            }

            return result;
        }

        /// <summary>
        /// Same flow as ReceiveMailAsync but searches only unseen messages. The folder is opened
        /// read-only, so those messages stay unseen and come back on every call until read
        /// elsewhere. The file check keeps repeat calls from writing them or inserting rows twice.
        /// </summary>
        public async Task<List<MimeMessage>> ReceiveNewMailAsync(string username,
                                                                string password,
                                                                CancellationToken token,
                                                                Action<string> onError = null,
                                                                Action<string> onInfo = null)
        {
            string base_path = Path.Combine(MessageTool.GetPath(), username);
            EnsureDirectories(base_path);
            string inboxPath = Path.Combine(base_path, "inbox");

            List<MimeMessage> result = new List<MimeMessage>();
            using (var client = new ImapClient())
            {
                try
                {
                    await client.ConnectAsync("imap.gmail.com", 993, SecureSocketOptions.SslOnConnect, token).ConfigureAwait(false);
                    await client.AuthenticateAsync(username, password, token).ConfigureAwait(false);
                    var inbox = client.Inbox;
                    await inbox.OpenAsync(FolderAccess.ReadOnly, token).ConfigureAwait(false);

                    // NotSeen matches messages without the \Seen flag, so the list shrinks only
                    // when the flag is set outside this method.
                    var uids = await inbox.SearchAsync(SearchQuery.NotSeen, token).ConfigureAwait(false);
                    foreach (UniqueId uid in uids)
                    {
                        token.ThrowIfCancellationRequested();
                        var message = await inbox.GetMessageAsync(uid, token).ConfigureAwait(false);

                        // message id 间的文件位置会互相覆盖
                        string messageid = message.MessageId != null ? MessageTool.FilterString(message.MessageId) : ("uid_" + uid.Id.ToString());
                        message.MessageId = messageid;
                        string fileName = SafeFileName(messageid) + ".eml";
                        string savePath = Path.Combine(inboxPath, fileName);
                        if (!File.Exists(savePath))
                        {
                            MailClient.MailTools.tools.Write(savePath, message);

                            // 数据库存储的是消息的信息
                            MimeMessageModel mimeMessageModel = new MimeMessageModel();
                            mimeMessageModel.Messageid = messageid;
                            mimeMessageModel.MessageSubject = message.Subject;
                            mimeMessageModel.MessageState = "Visible";
                            mimeMessageModel.Messageimportant = "Hidden";
                            mimeMessageModel.MessageLable = "";
                            DBOperaHelper.InsertMimeMessage(mimeMessageModel, username, "inbox");
                        }

                        result.Add(message);
                    }


                    await client.DisconnectAsync(true, token).ConfigureAwait(false);
                }
                catch (OperationCanceledException)
                {
                    onInfo?.Invoke("Operation canceled by caller.");
                    return result;
                }
                catch (Exception ex)
                {
                    onError?.Invoke("ReceiveNewMailAsync failed: " + ex.Message);
                    try { if (client.IsConnected) await client.DisconnectAsync(true, CancellationToken.None).ConfigureAwait(false); } catch { }
                    return result;
                }
            }

            return result;
        }

        /// <summary>
        /// OAuth2 variant of ReceiveNewMailAsync that also reports progress. Passing a null
        /// mechanism makes it obtain a token for the account first.
        /// </summary>
        public async Task<List<MimeMessage>> ReceiveGmailNewMailAsync(string username,
                                                                      SaslMechanismOAuth2 auth2,
                                                                      CancellationToken token,
                                                                      Action<int, int> onProgress = null,
                                                                      Action<string> onError = null,
                                                                      Action<string> onInfo = null)
        {
            string base_path = Path.Combine(MessageTool.GetPath(), username);
            EnsureDirectories(base_path);
            string inboxPath = Path.Combine(base_path, "inbox");

            List<MimeMessage> result = new List<MimeMessage>();
            using (var client = new ImapClient())
            {
                try
                {
                    // Only runs when no mechanism is supplied. If GetOrLoginAsync yields null, the
                    // method returns an empty list without ever connecting.
                    if (auth2 == null)
                    {
                        // 重新获取 token（会触发浏览器登录）
                        ITokenStore store = new DpapiTokenStore(username, "PrivaliaMailApp");
                        var oauth = new GoogleOAuthService(store);

                        var emailtoken = await oauth.GetOrLoginAsync(token);
                        if (emailtoken == null) return result;
                        if (emailtoken.IsExpired())
                        {
                            // An expired token is refreshed with its refresh token. If
                            // RefreshAsync returns null, the expired token is kept and used as is.
                            emailtoken = await oauth.RefreshAsync(emailtoken.RefreshToken) ?? emailtoken;
                        }

                        auth2 = new SaslMechanismOAuth2(username, emailtoken.AccessToken);
                    }
                    await client.ConnectAsync("imap.gmail.com", 993, SecureSocketOptions.SslOnConnect, token).ConfigureAwait(false);
                    // Authenticates with the OAuth2 access token instead of a password.
                    await client.AuthenticateAsync(auth2, token).ConfigureAwait(false);

                    var inbox = client.Inbox;
                    await inbox.OpenAsync(FolderAccess.ReadOnly, token).ConfigureAwait(false);

                    var uids = await inbox.SearchAsync(SearchQuery.NotSeen, token).ConfigureAwait(false);

                    // Progress starts with (0, total) before any fetch. For 3 unseen messages the
                    // calls are (0,3), (1,3), (2,3), (3,3).
                    onProgress?.Invoke(0, uids.Count);
                    int num = 1;
                    foreach (UniqueId uid in uids)
                    {
                        token.ThrowIfCancellationRequested();

                        // Reported before fetching, so (k, total) means the k-th message is about
                        // to be downloaded, not that it has finished.
                        onProgress?.Invoke(num, uids.Count);
                        num++;

                        var message = await inbox.GetMessageAsync(uid, token).ConfigureAwait(false);

                        // message id 间的文件位置会互相覆盖
                        string messageid = message.MessageId != null ? MessageTool.FilterString(message.MessageId) : ("uid_" + uid.Id.ToString());
                        message.MessageId = messageid;
                        string fileName = SafeFileName(messageid) + ".eml";
                        string savePath = Path.Combine(inboxPath, fileName);
                        if (!File.Exists(savePath))
                        {
                            MailClient.MailTools.tools.Write(savePath, message);

                            // 数据库存储的是消息的信息
                            MimeMessageModel mimeMessageModel = new MimeMessageModel();
                            mimeMessageModel.Messageid = messageid;
                            mimeMessageModel.MessageSubject = message.Subject;
                            mimeMessageModel.MessageState = "Visible";
                            mimeMessageModel.Messageimportant = "Hidden";
                            mimeMessageModel.MessageLable = "";
                            DBOperaHelper.InsertMimeMessage(mimeMessageModel, username, "inbox");
                        }

                        result.Add(message);

                    }

                    await client.DisconnectAsync(true, token).ConfigureAwait(false);
                }
                catch (OperationCanceledException)
                {
                    onInfo?.Invoke("Operation canceled by caller.");
                    return result;
                }
                catch (Exception ex)
                {
                    onError?.Invoke("ReceiveGmailNewMailAsync failed: " + ex.Message);
                    try { if (client.IsConnected) await client.DisconnectAsync(true, CancellationToken.None).ConfigureAwait(false); } catch { }
                    return result;
                }
            }

            return result;
        }

        /// <summary>
        /// Returns true only after send and logout both complete. Every failure path returns false,
        /// and when no token can be obtained it returns false without calling onError.
        /// </summary>
        public async Task<bool> SendGmailMessageAsync(string username,
                                                      SaslMechanismOAuth2 auth2,
                                                      MimeMessage message,
                                                      CancellationToken token,
                                                      Action<string> onError = null,
                                                      Action<string> onInfo = null)
        {
            try
            {
                using (var client = new SmtpClient())
                {
                    // Obtains a token the same way as ReceiveGmailNewMailAsync: log in or reuse a
                    // stored token, refresh it if expired, and keep the old one if refresh yields
                    // null.
                    if (auth2 == null)
                    {
                        // 重新获取 token（会触发浏览器登录）
                        ITokenStore store = new DpapiTokenStore(username, "PrivaliaMailApp");
                        var oauth = new GoogleOAuthService(store);

                        var emailtoken = await oauth.GetOrLoginAsync(token);
                        if (emailtoken == null) return false;
                        if (emailtoken.IsExpired())
                        {
                            emailtoken = await oauth.RefreshAsync(emailtoken.RefreshToken) ?? emailtoken;
                        }

                        auth2 = new SaslMechanismOAuth2(username, emailtoken.AccessToken);
                    }

                    // Port 465 with SslOnConnect uses implicit TLS for SMTP, matching the IMAP
                    // connection style above.
                    await client.ConnectAsync("smtp.gmail.com", 465, SecureSocketOptions.SslOnConnect, token).ConfigureAwait(false);
                    await client.AuthenticateAsync(auth2, token).ConfigureAwait(false);
                    // The message is sent as given. Its sender and recipients must already be set
                    // by the caller, because nothing here fills them in.
                    await client.SendAsync(message, token).ConfigureAwait(false);
                    await client.DisconnectAsync(true, token).ConfigureAwait(false);

                    onInfo?.Invoke("Send success.");
                    return true;
                }
            }
            catch (OperationCanceledException)
            {
                // Cancellation is reported through onInfo, not onError, and yields false.
                onInfo?.Invoke("Operation canceled by caller.");
                return false;
            }
            catch (Exception ex)
            {
                onError?.Invoke("SendGmailMessageAsync failed: " + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Password-based counterpart of SendGmailMessageAsync, with the same connection, result
        /// and callback rules.
        /// </summary>
        public async Task<bool> SendMessageAsync(string username,
                                                 string password,
                                                 MimeMessage message,
                                                 CancellationToken token,
                                                 Action<string> onError = null,
                                                 Action<string> onInfo = null)
        {
            try
            {
                using (var client = new SmtpClient())
                {
                    await client.ConnectAsync("smtp.gmail.com", 465, SecureSocketOptions.SslOnConnect, token).ConfigureAwait(false);
                    // Authenticates with the username and password directly, so no token store or
                    // browser login is involved.
                    await client.AuthenticateAsync(username, password, token).ConfigureAwait(false);
                    await client.SendAsync(message, token).ConfigureAwait(false);
                    await client.DisconnectAsync(true, token).ConfigureAwait(false);

                    onInfo?.Invoke("Send success.");
                    return true;
                }
            }
            catch (OperationCanceledException)
            {
                onInfo?.Invoke("Operation canceled by caller.");
                return false;
            }
            catch (Exception ex)
            {
                onError?.Invoke("SendMessageAsync failed: " + ex.Message);
                return false;
            }
        }
    }
}
