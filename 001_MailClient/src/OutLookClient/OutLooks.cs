/*
 * Talks to the Outlook.com mail servers: two methods pull inbox messages over IMAP and one sends a
 * message over SMTP. The receive methods first make sure the per-user folder tree exists. They
 * then download messages, store each new one as an encrypted .eml file through tools.Write and
 * record a MimeMessageModel row through the shared DBOperaHelper. Errors and cancellation never
 * propagate to the caller. Each is reported through a CustomBox popup queued on the WPF dispatcher
 * and turned into a return value: null for a failed connection, otherwise the list or false.
 */
using MailClient.DB;
using MailClient.Model;
using MailClient.MInterface;
using MailClient.Tool;
using MailKit;
using MailKit.Net.Imap;
using MailKit.Search;
using MailKit.Security;
using MimeKit;
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using MailClient.MailTools;
using MailClientCustomControl;
using System.Windows;

namespace MailClient.OutLookClient
{
    public class OutLooks
    {
        /// <summary>
        /// Receive all messages of the inbox
        /// </summary>
        /// <param name="username"></param>
        /// <param name="password"></param>
        /// <returns></returns>
        public List<MimeMessage> ReceiveMail(string username, string password, CancellationToken token)
        {
            // Each account gets its own folder, named after the user name, under
            // MessageTool.GetPath(), with inbox, outbox, junk and drafts subfolders; only inbox is
            // written here.
            string mailPath = System.IO.Path.Combine(MessageTool.GetPath(), username);
            string inboxPath = System.IO.Path.Combine(mailPath, "inbox");
            string outBox = System.IO.Path.Combine(mailPath, "outbox");
            string junk = System.IO.Path.Combine(mailPath, "junk");
            string drafts = System.IO.Path.Combine(mailPath, "drafts");
            // Directory.CreateDirectory also creates missing parents and does nothing when the
            // folder exists, so these checks only skip a call.
            if (!Directory.Exists(mailPath))
            {
                Directory.CreateDirectory(mailPath);
            }
            if (!Directory.Exists(inboxPath))
            {
                Directory.CreateDirectory(inboxPath);
            }
            if (!Directory.Exists(outBox))
            {
                Directory.CreateDirectory(outBox);
            }
            if (!Directory.Exists(junk))
            {
                Directory.CreateDirectory(junk);
            }
            if (!Directory.Exists(drafts))
            {
                Directory.CreateDirectory(drafts);
            }
            List<MimeMessage> messages = new List<MimeMessage>();
            // The using block disposes the client on every exit, including the early returns from
            // the catch blocks that skip Close and Disconnect.
            using (var client = new ImapClient())
            {
                try
                {
                    // Port 993 with SslOnConnect means TLS starts immediately, before any IMAP
                    // traffic.
                    client.Connect("imap-mail.outlook.com", 993, SecureSocketOptions.SslOnConnect, token);
                    client.Authenticate(username, password, token);
                }
                catch (Exception ex)
                {
                    // This method may run off the UI thread, so the popup is created on the
                    // dispatcher thread; BeginInvoke queues it and returns at once.
                    Application.Current.Dispatcher.BeginInvoke(new Action(() =>
                    {
                        CustomBox custom = new CustomBox();
                        custom.SetViewText("Server Connection Failed.");
                        custom.Show();
                        custom.Begin();
                    }));
                    // A failed connect or login, including cancellation during either, lands here
                    // and returns null, unlike the later failures that return the list, so callers
                    // must check for null.
                    return null;
                }
                var inbox = client.Inbox;
                // Read-only access cannot change flags on the server or delete messages there.
                inbox.Open(FolderAccess.ReadOnly);
                try
                {
                    // SearchQuery.All asks for every UID in the inbox, so each call walks the
                    // whole mailbox and relies on the file check below to skip messages already
                    // stored.
                    foreach (UniqueId uid in client.Inbox.Search(SearchQuery.All))
                    {
                        // This is the fallback name when the message has no Message-Id header: a
                        // message with UID 42 is saved as uid_42.eml.
                        string messageid = "uid_" + uid.Id;
                        var message = inbox.GetMessage(uid, token);
                        if (message.MessageId != null)
                        {
                            // The filtered id replaces the message's own MessageId before writing,
                            // so the stored file and the database row carry the same id that names
                            // the file.
                            messageid = MessageTool.FilterString(message.MessageId);
                            message.MessageId = messageid;
                        }
                        // This check, not tools.Write's own existence check, is what limits the
                        // database insert to one row per file; if two messages filter to the same
                        // id, only the first is kept.
                        if (!System.IO.File.Exists(System.IO.Path.Combine(inboxPath, messageid + ".eml")))
                        {
                            tools.Write(System.IO.Path.Combine(inboxPath, messageid + ".eml"), message);
                            MimeMessageModel mimeMessageModel = new MimeMessageModel();
                            mimeMessageModel.Messageid = messageid;
                            mimeMessageModel.MessageSubject = message.Subject;
                            mimeMessageModel.MessageState = "Visible";
                            mimeMessageModel.Messageimportant = "Hidden";
                            mimeMessageModel.MessageLable = "";
                            DBOperaHelper.InsertMimeMessage(mimeMessageModel, username, "inbox");
                        }
                    }
                }
                catch (OperationCanceledException ope)
                {
                    // GetMessage observes the token, so a cancellation during a fetch ends the
                    // loop here; files already written stay on disk and the popup reports the
                    // cancel.
                    Application.Current.Dispatcher.BeginInvoke(new Action(() =>
                    {
                        CustomBox custom = new CustomBox();
                        custom.SetViewText("Operation Canceled.");
                        custom.Show();
                        custom.Begin();
                    }));
                    return messages;
                }
                catch(Exception ex)
                {
                    // Any other failure while searching, fetching, writing or inserting ends the
                    // whole run, and the files saved so far are kept.
                    Application.Current.Dispatcher.BeginInvoke(new Action(() =>
                    {
                        CustomBox custom = new CustomBox();
                        custom.SetViewText("Network Exception.");
                        custom.Show();
                        custom.Begin();
                    }));
                    return messages;
                }
                // This is reached only when the loop completes; Disconnect(true) sends LOGOUT
                // before closing.
                inbox.Close();
                client.Disconnect(true);
            }
            return messages;
        }

        /// <summary>
        /// Follows the same flow as ReceiveMail but is limited to unseen messages and reports
        /// progress; onProgress may be null.
        /// </summary>
        public List<MimeMessage> ReceiveNewMail(string username, string password, CancellationToken token,Action<int,int> onProgress)
        {
            string mailPath = System.IO.Path.Combine(MessageTool.GetPath(), username);
            string inboxPath = System.IO.Path.Combine(mailPath, "inbox");
            string outBox = System.IO.Path.Combine(mailPath, "outbox");
            string junk = System.IO.Path.Combine(mailPath, "junk");
            string drafts = System.IO.Path.Combine(mailPath, "drafts");
            if (!Directory.Exists(mailPath))
            {
                Directory.CreateDirectory(mailPath);
            }
            if (!Directory.Exists(inboxPath))
            {
                Directory.CreateDirectory(inboxPath);
            }
            if (!Directory.Exists(outBox))
            {
                Directory.CreateDirectory(outBox);
            }
            if (!Directory.Exists(junk))
            {
                Directory.CreateDirectory(junk);
            }
            if (!Directory.Exists(drafts))
            {
                Directory.CreateDirectory(drafts);
            }
            List<MimeMessage> messages = new List<MimeMessage>();
            using (var client = new ImapClient())
            {
                try
                {
                    client.Connect("imap-mail.outlook.com", 993, SecureSocketOptions.SslOnConnect, token);
                    client.Authenticate(username, password, token);
                }
                catch (Exception ex)
                {
                    Application.Current.Dispatcher.BeginInvoke(new Action(() =>
                    {
                        CustomBox custom = new CustomBox();
                        custom.SetViewText("Server Connection Failed.");
                        custom.Show();
                        custom.Begin();
                    }));
                    return null;
                }
                var inbox = client.Inbox;
                inbox.Open(FolderAccess.ReadOnly);
                try
                {
                    // NotSeen selects messages without the \Seen flag. Because the folder is
                    // read-only those flags stay unchanged, so a later call sees the same messages
                    // again and the file check skips them.
                    var ids = client.Inbox.Search(SearchQuery.NotSeen);
                    if (onProgress != null)
                    {
                        // Progress is reported as (done, total): first (0, n) before any fetch,
                        // then (i, n) after each message, so 3 unseen messages give (0,3), (1,3),
                        // (2,3), (3,3).
                        onProgress(0, ids.Count);
                    }
                    int i = 1;
                    foreach (UniqueId uid in ids)
                    {
                        string messageid = "uid_" + uid.Id;
                        var message = inbox.GetMessage(uid, token);
                        if (onProgress != null)
                        {
                            // Progress advances as soon as a message is fetched, before the file
                            // check, so messages already on disk still count toward the total.
                            onProgress(i, ids.Count);
                        }
                        i++;
                        if (message.MessageId != null)
                        {
                            messageid = MessageTool.FilterString(message.MessageId);
                            message.MessageId = messageid;
                        }
                        if (!File.Exists(System.IO.Path.Combine(inboxPath, messageid + ".eml")))
                        {
                            tools.Write(System.IO.Path.Combine(inboxPath, messageid + ".eml"), message);
                            MimeMessageModel mimeMessageModel = new MimeMessageModel();
                            mimeMessageModel.Messageid = messageid;
                            mimeMessageModel.MessageSubject = message.Subject;
                            mimeMessageModel.MessageState = "Visible";
                            mimeMessageModel.Messageimportant = "Hidden";
                            mimeMessageModel.MessageLable = "";
                            DBOperaHelper.InsertMimeMessage(mimeMessageModel, username, "inbox");
                        }
                    }
                }
                catch (OperationCanceledException ope)
                {
                    Application.Current.Dispatcher.BeginInvoke(new Action(() =>
                    {
                        CustomBox custom = new CustomBox();
                        custom.SetViewText("Operation Canceled.");
                        custom.Show();
                        custom.Begin();
                    }));
                    return messages;
                }
                catch (Exception ex)
                {
                    Application.Current.Dispatcher.BeginInvoke(new Action(() =>
                    {
                        CustomBox custom = new CustomBox();
                        custom.SetViewText("Network Exception.");
                        custom.Show();
                        custom.Begin();
                    }));
                    return messages;
                }
                inbox.Close();
                client.Disconnect(true);
            }
            return messages;
        }
        /// <summary>
        /// Send the email message
        /// </summary>
        /// <param name="username"></param>
        /// <param name="password"></param>
        /// <param name="message"></param>
        /// <returns></returns>
        public bool SendMessage(string username, string password, MimeMessage message, CancellationToken token)
        {
            // Connect, login and send all observe the token; any failure returns false after
            // queuing a popup instead of throwing.
            try
            {
                using (var client = new MailKit.Net.Smtp.SmtpClient())
                {
                    // Port 587 starts in plain text and upgrades with STARTTLS before
                    // authentication.
                    client.Connect("smtp.live.com", 587, SecureSocketOptions.StartTls, token);
                    client.Authenticate(username, password, token);
                    client.Send(message, token);
                    client.Disconnect(true);
                    // The success popup is queued before returning true; because BeginInvoke does
                    // not wait, the caller gets the result before the popup shows.
                    Application.Current.Dispatcher.BeginInvoke(new Action(() =>
                    {
                        CustomBox custom = new CustomBox();
                        custom.SetViewText("Success.");
                        custom.Show();
                        custom.Begin();
                    }));
                    return true;
                }
            }
            catch (OperationCanceledException ope)
            {
                // This catch must stay before the general Exception catch, which would otherwise
                // also take cancellations and report them as send failures.
                Application.Current.Dispatcher.BeginInvoke(new Action(() =>
                {
                    CustomBox custom = new CustomBox();
                    custom.SetViewText("Operation Canceled.");
                    custom.Show();
                    custom.Begin();
                }));
                return false;
            }
            catch (Exception ex)
            {
                Application.Current.Dispatcher.BeginInvoke(new Action(() =>
                {
                    CustomBox custom = new CustomBox();
                    custom.SetViewText("Failed to send.");
                    custom.Show();
                    custom.Begin();
                }));
                return false;
            }
        }

        /// <summary>
        /// One DBOperate exists per OutLooks instance and is shared by both receive methods for the
        /// inbox inserts; as a public field, it can be replaced from outside.
        /// </summary>
        public DBOperate DBOperaHelper = new DBOperate();
    }
}
