using MimeKit;
using System;
using System.Collections.Generic;
using System.Linq;

namespace MailClient.Model
{
    /// <summary>
    /// Plain settable holder that mirrors MimeMessage's header and body members, plus MailName and
    /// AttachmentsDictionary. Nothing here is derived: TextBody, HtmlBody, BodyParts and
    /// Attachments do not follow Body, and setting one leaves the others unchanged, so a caller
    /// must fill them consistently. Date and ResentDate are non-nullable DateTimeOffset values, so
    /// an unset date reads as default(DateTimeOffset) rather than null.
    /// </summary>
    public class MailMessage
    {
        /// <summary>
        /// A hint to the client (such as an icon to display) as to the importance of this message.
        /// </summary>
        /// <value>The importance.</value>
        public MessageImportance Importance { get; set; }

        /// <summary>
        /// The priority of this message.
        /// </summary>
        /// <value>The priority.</value>
        public MessagePriority Priority { get; set; }

        /// <summary>
        /// The X-priority of this message.
        /// </summary>
        /// <value>The X-priority.</value>
        public XMessagePriority XPriority { get; set; }

        /// <summary>
        /// The mailbox address of the sender.
        /// </summary>
        /// <value>The sender.</value>
        public MailboxAddress Sender { get; set; }

        /// <summary>
        /// The mailbox address of the user who resent the message.
        /// </summary>
        /// <value>The resent sender.</value>
        public MailboxAddress ResentSender { get; set; }

        /// <summary>
        /// The list of destination addresses listed in the From header.
        /// </summary>
        /// <value>The from mailbox list.</value>
        public InternetAddressList From { get; set; }

        /// <summary>
        /// The list of senders addresses listed in the Resent-From header.
        /// </summary>
        /// <value>The resent from mailbox list.</value>
        public InternetAddressList ResentFrom { get; set; }

        /// <summary>
        /// The list of addresses listed in the Reply-To header.
        /// </summary>
        /// <value>The reply to mailbox list.</value>
        public InternetAddressList ReplyTo { get; set; }

        /// <summary>
        /// The list of addresses listed in the Resent-Reply-To header.
        /// </summary>
        /// <value>The resent reply to mailbox list.</value>
        public InternetAddressList ResentReplyTo { get; set; }

        /// <summary>
        /// The mailbox addresses in the To header.
        /// </summary>
        /// <value>The mailboxes.</value>
        public InternetAddressList To { get; set; }

        /// <summary>
        /// The mailbox addresses in the Resent-To header.
        /// </summary>
        /// <value>The resent to mailbox list.</value>
        public InternetAddressList ResentTo { get; set; }

        /// <summary>
        /// The mailbox addresses in the Cc header.
        /// </summary>
        /// <value>The carbon copy mailbox list.</value>
        public InternetAddressList Cc { get; set; }

        /// <summary>
        /// The mailbox addresses in the Resent-Cc header.
        /// </summary>
        /// <value>The resent carbon copy mailbox list.</value>
        public InternetAddressList ResentCc { get; set; }

        /// <summary>
        /// The mailbox addresses in the Bcc header.
        /// </summary>
        /// <value>The blind carbon copy mailbox list.</value>
        public InternetAddressList Bcc { get; set; }

        /// <summary>
        /// The mailbox addresses in the Resent-Bcc header.
        /// </summary>
        /// <value>The resent blind carbon copy mailbox list.</value>
        public InternetAddressList ResentBcc { get; set; }

        /// <summary>
        /// The subject of the message.
        /// </summary>
        /// <value>The subject.</value>
        public string Subject { get; set; }

        /// <summary>
        /// The date of the message.
        /// </summary>
        /// <value>The date.</value>
        public DateTimeOffset Date { get; set; }

        /// <summary>
        /// The date that the message was redirected.
        /// </summary>
        /// <remarks>
        /// Gets the date that the message was redirected.
        /// </remarks>
        /// <value>The resent date.</value>
        public DateTimeOffset ResentDate { get; set; }

        /// <summary>
        /// The message-ids that this message is a reply to.
        /// </summary>
        /// <remarks>
        /// Indicates the unique message-ids that this message references.
        /// </remarks>
        /// <value>The message-ids that this message is a reply to.</value>
        public MessageIdList References { get; set; }

        /// <summary>
        /// The message-id that this message is a reply to.
        /// </summary>
        /// <remarks>
        /// Indicates the unique message-id that this message is a reply to.
        /// </remarks>
        /// <value>The message-id that this message is a reply to.</value>
        public string InReplyTo { get; set; }

        /// <summary>
        /// The message identifier.
        /// </summary>
        /// <value>The message identifier.</value>
        public string MessageId { get; set; }

        /// <summary>
        /// The redirected message identifier.
        /// </summary>
        /// <remarks>
        /// Gets the redirected message identifier.
        /// </remarks>
        /// <value>The resent message identifier.</value>
        public string ResentMessageId { get; set; }

        /// <summary>
        /// The mime-version.
        /// </summary>
        /// <value>The mime version.</value>
        public Version MimeVersion { get; set; }

        /// <summary>
        /// Gets the body of the message.
        /// </summary>
        /// <value>The main content.</value>
        public MimeEntity Body { get; set; }

        /// <summary>
        /// The text/plain version of the message body.
        /// </summary>
        /// <value>The text/plain version of the message body.</value>
        public string TextBody { get; set; }

        /// <summary>
        /// The text/html version of the message body.
        /// </summary>
        /// <value>The text/html version of the message body.</value>
        public string HtmlBody { get; set; }

        /// <summary>
        /// The list of message headers in the order in which they were received.
        /// </summary>
        /// <value>The list of message headers.</value>
        public HeaderList Headers { get; set; }

        /// <summary>
        /// Gets an enumeration of body parts that are of type <see cref="T:MimeKit.MimeEntity"/>.
        /// </summary>
        /// <value>The body parts.</value>
        public IEnumerable<MimeEntity> BodyParts { get; set; }

        /// <summary>
        /// Gets an enumeration of attachments.
        /// </summary>
        /// <value>The attachments.</value>
        public IEnumerable<MimeEntity> Attachments { get; set; }
        /// <summary>
        /// emailname
        /// </summary>
        public string MailName { get; set; }

        /// <summary>
        /// One dictionary per attachment; the keys are not fixed by this class. The list is null
        /// until assigned.
        /// </summary>
        public List<Dictionary<string, string>> AttachmentsDictionary { get; set; }
    }
}
