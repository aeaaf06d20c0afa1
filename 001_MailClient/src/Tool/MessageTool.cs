/*
 * Helpers that move mail between MimeKit and the app. ConvertToMailMessage copies a received
 * MimeMessage into the app's MailMessage model, and CreateMessage builds an outgoing HTML message
 * with To, Cc and file attachments. GetPath gives the root under which per-user mail folders are
 * made, and FilterString turns a Message-ID into text usable as a file name. StringToUnicode and
 * UnicodeToString are inverse encodings of text as 'u'-prefixed UTF-16 hex code units. All members
 * are static and share no mutable state.
 */
using System;
using System.IO;
using System.Linq;
using System.Collections.Generic;
using System.Text;
using System.Text.RegularExpressions;

using MailClient.Model;
using MimeKit;
using MimeKit.Text;

namespace MailClient.Tool
{
    public class MessageTool
    {
        /// <summary>
        /// Set once, when the class is first used, so later changes to the process working
        /// directory do not move it.
        /// </summary>
        public static readonly string DebugPath = Environment.CurrentDirectory;
        public static readonly string ReleasePath = "";

        public static string GetReleaseLocalPath()
        {
            // The third backslash-separated segment is taken as the user folder name, e.g.
            // C:\Users\name\AppData\Roaming splits into C:, Users, name, AppData, Roaming, so
            // strs[2] is name; a path with fewer segments throws IndexOutOfRangeException.
            string[] strs = System.Environment.GetFolderPath(System.Environment.SpecialFolder.ApplicationData).Split('\\');
            return string.Format(@"C:\Users\{0}\AppData\Local\Packages\0000ExamplePublisher.ExampleMailApp_placeholder00\AppData\",strs[2]);
        }
        public static string GetPath()
        {
            // Yahoos builds every per-user mail folder under this value, so changing it moves
            // where mail is saved and where duplicates are looked for.
            return DebugPath;
        }

        // convert MimeMessage to MailMessage
        public static MailClient.Model.MailMessage ConvertToMailMessage(MimeMessage mimemessage)
        {
            MailClient.Model.MailMessage mail = new MailClient.Model.MailMessage();
            mail.Importance = mimemessage.Importance;
            mail.Priority = mimemessage.Priority;
            mail.XPriority = mimemessage.XPriority;
            mail.Sender = mimemessage.Sender;
            mail.ResentSender = mimemessage.ResentSender;
            mail.From = mimemessage.From;
            mail.ResentFrom = mimemessage.ResentFrom;
            mail.ReplyTo = mimemessage.ReplyTo;
            mail.ResentReplyTo = mimemessage.ResentReplyTo;
            mail.To = mimemessage.To;
            mail.ResentTo = mimemessage.ResentTo;
            mail.Cc = mimemessage.Cc;
            mail.ResentCc = mimemessage.ResentCc;
            mail.Bcc = mimemessage.Bcc;
            mail.ResentBcc = mimemessage.ResentBcc;
            mail.Subject = mimemessage.Subject;
            mail.Date = mimemessage.Date;
            mail.ResentDate = mimemessage.ResentDate;
            mail.References = mimemessage.References;
            mail.InReplyTo = mimemessage.InReplyTo;
            mail.MessageId = mimemessage.MessageId;
            mail.MimeVersion = mimemessage.MimeVersion;
            mail.Body = mimemessage.Body;
            mail.TextBody = mimemessage.TextBody;
            mail.HtmlBody = mimemessage.HtmlBody;
            mail.Headers = mimemessage.Headers;
            mail.BodyParts = mimemessage.BodyParts;
            mail.Attachments = mimemessage.Attachments;
            // set MailName in Conversation list
            foreach (var from in mimemessage.From.Mailboxes)
            {
                // Runs once per From mailbox, so the last one's display name wins; with no From
                // mailboxes MailName keeps its default.
                mail.MailName = from.Name;
            }
            return mail;
        }
        //generate mailmessage
        public static MimeMessage CreateMessage(string Mailbody, string MailSubject, string MailFrom, List<string> MailTo, List<string> MailCc, List<string> Filepath)
        {
            var message = new MimeMessage();
            message.MessageId = System.Guid.NewGuid().ToString();
            message.Subject = MailSubject;
            string[] strArray = MailFrom.Split('@');
            string fromname = "";
            if (strArray.Length != 0)
            {
                fromname = strArray[0];
            }
            message.From.Add(new MailboxAddress(fromname, MailFrom));
            foreach (string mailto in MailTo)
            {
                string[] toaddr = mailto.Split('@');
                string toname = "";
                if (toaddr.Length != 0)
                {
                    toname = toaddr[0];
                }
                message.To.Add(new MailboxAddress(toname, mailto));
            }
            foreach (string mailcc in MailCc)
            {
                string[] ccaddr = mailcc.Split('@');
                string ccname = "";
                if (ccaddr.Length != 0)
                {
                    ccname = ccaddr[0];
                }
                message.Cc.Add(new MailboxAddress(ccname, mailcc));
            }
            // multipart/mixed holds the HTML text first and then one part per path, so readers
            // show the text and list the rest as attachments.
            var multipart = new Multipart("mixed");
            TextPart textPart = new TextPart(TextFormat.Html) { Text = Mailbody };
            multipart.Add(textPart);
            foreach (string path in Filepath)
            {
                // The file is opened here and its stream is read when the message is written or
                // sent; a missing or locked path throws out of CreateMessage. Base64 lets binary
                // content travel as 7-bit text.
                MimePart attachment = new MimePart()
                {
                    FileName = Path.GetFileName(path),
                    Content = new MimeContent(File.OpenRead(path), ContentEncoding.Default),
                    ContentDisposition = new ContentDisposition(ContentDisposition.Attachment),
                    ContentTransferEncoding = ContentEncoding.Base64
                };
                multipart.Add(attachment);
            }
            message.Body = multipart;
            return message;
        }

        /// <summary>
        /// Reverses StringToUnicode: splitting on 'u' leaves the text before the first 'u' at index
        /// 0, which is skipped, and each later piece is parsed as hex, e.g. u0041u0042 gives "",
        /// 0041, 0042 and so AB. Hex digits never contain 'u', so no code unit is cut apart; a
        /// non-hex piece throws FormatException.
        /// </summary>
        public static string UnicodeToString(string unicode)
        {
            string str = "";
            string[] strarr = unicode.Split('u');
            for (int i = 1; i < strarr.Length; i++)
            {
                str += ((char)int.Parse(strarr[i], System.Globalization.NumberStyles.HexNumber)).ToString();
            }
            return str;
        }
        public static string StringToUnicode(string value)
        {
            // Encoding.Unicode is UTF-16 little-endian, so each code unit is two bytes, low then
            // high; writing bytes[i + 1] first puts the high byte first, e.g. A is 41 00 and
            // becomes u0041.
            byte[] bytes = Encoding.Unicode.GetBytes(value);
            StringBuilder stringBuilder = new StringBuilder();
            for (int i = 0; i < bytes.Length; i += 2)
                stringBuilder.AppendFormat("u{0}{1}", bytes[i + 1].ToString("x").PadLeft(2, '0'), bytes[i].ToString("x").PadLeft(2, '0'));
            return stringBuilder.ToString();
        }

        /// <summary>
        /// Returns null for blank input or when the pattern matches nowhere, otherwise the text of
        /// every match in order.
        /// </summary>
        private static String[] Getunit(string value, String regx)
        {
            if (string.IsNullOrWhiteSpace(value))
                return null;
            if (!Regex.IsMatch(value, regx))
            {
                return null;
            }
            MatchCollection matches = Regex.Matches(value, regx);
            string[] str = new string[matches.Count];
            if (matches.Count > 0)
            {
                for (int i = 0; i < matches.Count; i++)
                {
                    str[i] = matches[i].Value;
                }
            }
            return str;
        }

        // filter forbidden characters
        public static string FilterString(string input)
        {
            try
            {
                // Backslashes and runs of quote marks become '?', which is itself in the class
                // below, so they end up removed too.
                input = input.Replace("\\", "?");
                input = Regex.Replace(input, "[\"]+", "?");
                input = Regex.Replace(input, "[\']+", "?");
                // Each distinct matched character is removed everywhere by one Replace; the list
                // stops later matches of the same character from repeating it. E.g. <abc.def@host>
                // becomes abcdef@host, which Yahoos uses as an .eml file name.
                Regex reg = new Regex(@"[<>:*.?+$^[\](){}|/]");
                MatchCollection match = reg.Matches(input);
                List<string> list = new List<string>();
                foreach (Match item in match)
                {
                    if (!list.Contains(item.Value))
                    {
                        input = input.Replace(item.Value, "");
                        list.Add(item.Value);
                    }
                }
                return input;
            }
            catch (Exception)
            {
                // Any exception, such as from a null input, yields a new GUID on each call instead
                // of a cleaned value.
                return System.Guid.NewGuid().ToString();
            }
        }
    }
}
