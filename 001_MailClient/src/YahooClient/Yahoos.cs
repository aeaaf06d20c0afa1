/*
 * Talks to Yahoo Mail's IMAP and SMTP servers for one account per call. ReceiveMail and
 * ReceiveNewMail first make sure the per-user folder tree exists under MessageTool.GetPath(). They
 * then download inbox messages, either all of them or only unseen ones with progress reporting.
 * Each new message is saved as an .eml file named from its cleaned Message-ID and gets a row
 * through the shared DBOperaHelper. SendMessage sends one prepared MimeMessage. Outcomes appear to
 * the user in a CustomBox posted to the application dispatcher, and failures are caught and
 * reported instead of thrown.
 */
using System;
using System.IO;
using System.Threading;
using System.Collections.Generic;

using MailClient.DB;
using MailClient.MailTools;
using MailClient.Model;
using MailClient.Tool;

using MailKit;
using MailKit.Net.Imap;
using MailKit.Net.Smtp;
using MailKit.Search;
using MailKit.Security;

using MimeKit;

using MailClientCustomControl;

namespace MailClient.YahooClient
{
    public class Yahoos
    {
         /// <summary>
         /// One DBOperate instance serves every call on this object; each newly saved message gets
         /// one InsertMimeMessage call under the folder name inbox.
         /// </summary>
         public DBOperate DBOperaHelper = new DBOperate();

        public List<MimeMessage> ReceiveMail(string username, string password, CancellationToken token)
        {
            // Layout is GetPath()/username/ with inbox, outbox, junk and drafts below it; only
            // inbox is written in this method.
            string base_path = Path.Combine(MessageTool.GetPath(), username);
            string path_inbox = Path.Combine(base_path, "inbox");
            string path_outbox = Path.Combine(base_path, "outbox");
            string path_junk = Path.Combine(base_path, "junk");
            string path_draft = Path.Combine(base_path, "drafts");
            if (!Directory.Exists(base_path))
            {
                Directory.CreateDirectory(base_path);
            }
            if (!Directory.Exists(path_inbox))
            {
                Directory.CreateDirectory(path_inbox);
            }
            if (!Directory.Exists(path_outbox))
            {
                Directory.CreateDirectory(path_outbox);
            }
            if (!Directory.Exists(path_junk))
            {
                Directory.CreateDirectory(path_junk);
            }
            if (!Directory.Exists(path_draft))
            {
                Directory.CreateDirectory(path_draft);
            }

            // Nothing is added to this list here, so downloaded mail reaches callers through the
            // .eml files and database rows; a failed connect returns null, while a finished or
            // interrupted download returns the list.
            List<MimeMessage> messages = new List<MimeMessage>();
            using (ImapClient client = new ImapClient())
            {
                try
                {
                    // Port 993 with SslOnConnect starts TLS before any IMAP traffic. Any failure
                    // here, including cancellation through the token, returns null.
                    client.Connect("imap.mail.yahoo.com", 993, SecureSocketOptions.SslOnConnect, token);
                    client.Authenticate(username, password, token);
                }
                catch (Exception)
                {

                    // BeginInvoke queues the box on the UI dispatcher and returns at once, so this
                    // method does not wait for it.
                    App.Current.Dispatcher.BeginInvoke((Action)(() =>
                    {
                        CustomBox customBox = new CustomBox();
                        customBox.SetViewText("Server Connection Failed.");
                        customBox.Show();
                        customBox.Begin();
                    }));
                    return null;
                }

                IMailFolder inbox = client.Inbox;
                // Read-only access means fetching a message does not mark it seen on the server.
                inbox.Open(FolderAccess.ReadOnly);
   
                try
                {
                    // The whole message is downloaded before the existence check because the file
                    // name comes from its Message-ID; a message without one is named uid_ plus its
                    // UID, e.g. uid_42.
                    foreach (UniqueId uid in client.Inbox.Search(SearchQuery.All))
                    {
                        string messageid = "uid_" + uid.Id;
                        MimeMessage message = inbox.GetMessage(uid, token);                  
                        if (message.MessageId != null)
                        {
                            // The cleaned id is written back into the message, so the saved
                            // message and the database row carry the same value as the file name.
                            messageid = MessageTool.FilterString(message.MessageId);
                            message.MessageId = messageid;
                        }
                        // The message already exists.
                        if (File.Exists(Path.Combine(path_inbox, messageid + ".eml")))
                            continue;
                       
                        // The .eml file name is the duplicate key: once this file exists, later
                        // runs skip the message and insert no second row.
                        tools.Write(Path.Combine(path_inbox, messageid + ".eml"), message);

                        MimeMessageModel mimeMessageModel = new MimeMessageModel();
                        mimeMessageModel.Messageid = messageid;
                        mimeMessageModel.MessageSubject = message.Subject;
                        mimeMessageModel.MessageState = "Visible";
                        mimeMessageModel.Messageimportant = "Hidden";
                        mimeMessageModel.MessageLable = "";
                        DBOperaHelper.InsertMimeMessage(mimeMessageModel, username, "inbox");
                    }
                }
                catch (OperationCanceledException)
                {
                    // Messages saved before cancellation stay saved; Close and Disconnect are
                    // skipped and the using block disposes the client.
                    App.Current.Dispatcher.BeginInvoke((Action)(() =>
                    {
                        CustomBox customBox = new CustomBox();
                        customBox.SetViewText("Operation Canceled.");
                        customBox.Show();
                        customBox.Begin();
                    }));
                    return messages;
                }
                catch(Exception e)
                {
                    // Any other error in the loop is reported as a network problem and returns the
                    // same list as a normal finish.
                    App.Current.Dispatcher.BeginInvoke((Action)(() =>
                    {
                        CustomBox customBox = new CustomBox();
                        customBox.SetViewText("Network Exception.");
                        customBox.Show();
                        customBox.Begin();
                    }));
                    return messages;
                }
                // CancellationToken.None lets close and logout run even if the caller's token is
                // already cancelled; Close(false) expunges nothing.
                inbox.Close(false,CancellationToken.None);
                client.Disconnect(true,CancellationToken.None);
            }
            return messages;
        }

        public List<MimeMessage> ReceiveNewMail(string username, string password, CancellationToken token, Action<int, int> onProgress)
        {
            string base_path = Path.Combine(MessageTool.GetPath(), username);
            string path_inbox = Path.Combine(base_path, "inbox");
            string path_outbox = Path.Combine(base_path, "outbox");
            string path_junk = Path.Combine(base_path, "junk");
            string path_draft = Path.Combine(base_path, "drafts");
            if (!Directory.Exists(base_path))
            {
                Directory.CreateDirectory(base_path);
            }
            if (!Directory.Exists(path_inbox))
            {
                Directory.CreateDirectory(path_inbox);
            }
            if (!Directory.Exists(path_outbox))
            {
                Directory.CreateDirectory(path_outbox);
            }
            if (!Directory.Exists(path_junk))
            {
                Directory.CreateDirectory(path_junk);
            }
            if (!Directory.Exists(path_draft))
            {
                Directory.CreateDirectory(path_draft);
            }
            List<MimeMessage> messages = new List<MimeMessage>();
            using (ImapClient client = new ImapClient())
            {
                try
                {
                    client.Connect("imap.mail.yahoo.com", 993, SecureSocketOptions.SslOnConnect, token);
                    client.Authenticate(username, password, token);
                }
                catch (Exception)
                {

                    App.Current.Dispatcher.BeginInvoke((Action)(() =>
                    {
                        CustomBox customBox = new CustomBox();
                        customBox.SetViewText("Server Connection Failed.");
                        customBox.Show();
                        customBox.Begin();
                    }));
                    return null;
                }
                IMailFolder inbox = client.Inbox;
                inbox.Open(FolderAccess.ReadOnly);
               
                try
                {
                    // Only messages without the \Seen flag are fetched; the folder is read-only,
                    // so they stay unseen, match again next time and are skipped by the file
                    // check.
                    IList<UniqueId> ids= client.Inbox.Search(SearchQuery.NotSeen);
                    if (onProgress != null)
                    {
                        // Progress is (done, total): (0, n) before the loop, then one call after
                        // each download, e.g. 3 unseen messages give (0,3), (1,3), (2,3), (3,3).
                        // It runs on the calling thread and also counts messages later skipped as
                        // duplicates.
                        onProgress(0, ids.Count);
                    }
                    int i = 1;
                    foreach (UniqueId uid in ids)
                    {
                        string messageid = "uid_" + uid.Id;
                        MimeMessage message = inbox.GetMessage(uid, token);
                        // set progress bar
                        if (onProgress!=null)
                        {
                            onProgress(i, ids.Count);
                        }
                        i++;                  
                        if (message.MessageId != null)
                        {
                            messageid = MessageTool.FilterString(message.MessageId);
                            message.MessageId = messageid;
                        }
                     
                        // The message already exists.
                        if (File.Exists(Path.Combine(path_inbox, messageid + ".eml")))
                            continue;                      
                        tools.Write(Path.Combine(path_inbox, messageid + ".eml"), message);
                        MimeMessageModel mimeMessageModel = new MimeMessageModel();
                        mimeMessageModel.Messageid = messageid;
                        mimeMessageModel.MessageSubject = message.Subject;
                        mimeMessageModel.MessageState = "Visible";
                        mimeMessageModel.Messageimportant = "Hidden";
                        mimeMessageModel.MessageLable = "";
                        DBOperaHelper.InsertMimeMessage(mimeMessageModel, username, "inbox");
                    }
                }
                catch (OperationCanceledException)
                {
                    App.Current.Dispatcher.BeginInvoke((Action)(() =>
                    {
                        CustomBox customBox = new CustomBox();
                        customBox.SetViewText("Operation Canceled.");
                        customBox.Show();
                        customBox.Begin();
                    }));
                    return messages;
                }
                catch (Exception e)
                {
                    App.Current.Dispatcher.BeginInvoke((Action)(() =>
                    {
                        CustomBox customBox = new CustomBox();
                        customBox.SetViewText("Network Exception.");
                        customBox.Show();
                        customBox.Begin();
                    }));
                    return messages;
                }
                inbox.Close(false, CancellationToken.None);
                client.Disconnect(true, CancellationToken.None);
            }
            return messages;
        }
     
        /// <summary>
        /// Returns true only after connect, login, send and logout all succeed; any exception
        /// returns false after a notice.
        /// </summary>
        public bool SendMessage(string username, string password, MimeMessage message, CancellationToken token)
        {
            try
            {
                using (SmtpClient client = new SmtpClient())
                {
                    // Port 465 with SslOnConnect uses implicit TLS rather than STARTTLS.
                    client.Connect("smtp.mail.yahoo.com", 465, SecureSocketOptions.SslOnConnect, token);
                    client.Authenticate(username, password, token);
                    client.Send(message, token);
                    client.Disconnect(true, CancellationToken.None);

                    App.Current.Dispatcher.BeginInvoke((Action)(() =>
                    {
                        CustomBox customBox = new CustomBox();
                        customBox.SetViewText("Success.");
                        customBox.Show();
                        customBox.Begin();
                    }));

                    return true;
                }
            }
            catch (OperationCanceledException)
            {
                // OperationCanceledException is caught before Exception, so a cancelled send shows
                // its own message.
                App.Current.Dispatcher.BeginInvoke((Action)(() =>
                {
                    CustomBox customBox = new CustomBox();
                    customBox.SetViewText("Operation Canceled.");
                    customBox.Show();
                    customBox.Begin();
                }));

                return false;
            }
            catch (Exception e)
            {
                // Every other failure, from connecting, logging in or sending, is shown as a
                // failed send.
                App.Current.Dispatcher.BeginInvoke((Action)(() =>
                {
                    CustomBox customBox = new CustomBox();
                    customBox.SetViewText("Failed to send.");
                    customBox.Show();
                    customBox.Begin();
                }));
                return false;
            }

        }
    }
}
