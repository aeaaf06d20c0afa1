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
            string mailPath = System.IO.Path.Combine(MessageTool.GetPath(), username);
            string inbox = System.IO.Path.Combine(mailPath, "inbox");
            string outBox = System.IO.Path.Combine(mailPath, "outbox");
            string junk = System.IO.Path.Combine(mailPath, "junk");
            string drafts = System.IO.Path.Combine(mailPath, "drafts");
            if (!Directory.Exists(mailPath))
            {
                Directory.CreateDirectory(mailPath);
            }
            if (!Directory.Exists(inbox))
            {
                Directory.CreateDirectory(inbox);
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
            List<MimeMessage> mims = new List<MimeMessage>();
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
                var inboxs = client.Inbox;
                inboxs.Open(FolderAccess.ReadOnly);
                try
                {
                    foreach (UniqueId uid in client.Inbox.Search(SearchQuery.All))
                    {
                        string strmid = "";
                        var message = inboxs.GetMessage(uid, token);
                        if (message.MessageId != null)
                        {
                            strmid = MessageTool.FilterString(message.MessageId);
                            message.MessageId = strmid;
                        }
                        if (!System.IO.File.Exists(System.IO.Path.Combine(inbox, strmid + ".eml")))
                        {
                            tools.Write(System.IO.Path.Combine(inbox, strmid + ".eml"), message);
                            MimeMessageModel mmm = new MimeMessageModel();
                            mmm.Messageid = strmid;
                            mmm.MessageSubject = message.Subject;
                            mmm.MessageState = "Visible";
                            mmm.Messageimportant = "Hidden";
                            mmm.MessageLable = "";
                            DBOperaHelper.InsertMimeMessage(mmm, username, "inbox");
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
                    return mims;
                }
                catch(Exception ex)
                {
                    Application.Current.Dispatcher.BeginInvoke(new Action(() =>
                    {
                        CustomBox custom = new CustomBox();
                        custom.SetViewText("Network Exception.");
                        custom.Show();
                        custom.Begin();
                    }));
                    return mims;
                }
                inboxs.Close();
                client.Disconnect(true);
            }
            return mims;
        }

        public List<MimeMessage> ReceiveNewMail(string username, string password, CancellationToken token,Action<int,int> pro)
        {
            string mailPath = System.IO.Path.Combine(MessageTool.GetPath(), username);
            string inbox = System.IO.Path.Combine(mailPath, "inbox");
            string outBox = System.IO.Path.Combine(mailPath, "outbox");
            string junk = System.IO.Path.Combine(mailPath, "junk");
            string drafts = System.IO.Path.Combine(mailPath, "drafts");
            if (!Directory.Exists(mailPath))
            {
                Directory.CreateDirectory(mailPath);
            }
            if (!Directory.Exists(inbox))
            {
                Directory.CreateDirectory(inbox);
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
            List<MimeMessage> mims = new List<MimeMessage>();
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
                var inboxs = client.Inbox;
                inboxs.Open(FolderAccess.ReadOnly);
                try
                {
                    var lists = client.Inbox.Search(SearchQuery.NotSeen);
                    if (pro != null)
                    {
                        pro(0, lists.Count);
                    }
                    int ix = 1;
                    foreach (UniqueId uid in lists)
                    {
                        string strmid = "";
                        var message = inboxs.GetMessage(uid, token);
                        if (pro != null)
                        {
                            pro(ix, lists.Count);
                        }
                        ix++;
                        if (message.MessageId != null)
                        {
                            strmid = MessageTool.FilterString(message.MessageId);
                            message.MessageId = strmid;
                        }
                        if (!File.Exists(System.IO.Path.Combine(inbox, strmid + ".eml")))
                        {
                            tools.Write(System.IO.Path.Combine(inbox, strmid + ".eml"), message);
                            MimeMessageModel mmm = new MimeMessageModel();
                            mmm.Messageid = strmid;
                            mmm.MessageSubject = message.Subject;
                            mmm.MessageState = "Visible";
                            mmm.Messageimportant = "Hidden";
                            mmm.MessageLable = "";
                            DBOperaHelper.InsertMimeMessage(mmm, username, "inbox");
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
                    return mims;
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
                    return mims;
                }
                inboxs.Close();
                client.Disconnect(true);
            }
            return mims;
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
            try
            {
                using (var client = new MailKit.Net.Smtp.SmtpClient())
                {
                    client.Connect("smtp.live.com", 587, SecureSocketOptions.StartTls, token);
                    client.Authenticate(username, password, token);
                    client.Send(message, token);
                    client.Disconnect(true);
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

        public DBOperate DBOperaHelper = new DBOperate();
    }
}
