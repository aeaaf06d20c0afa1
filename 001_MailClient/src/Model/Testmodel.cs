using MimeKit;
using System;
using System.Collections.Generic;
using System.Linq;

namespace MailClient.Model
{
    /// <summary>
    /// test
    /// </summary>
    internal class Testmodel
    {
        /// <summary>
        /// 重要性
        /// </summary>
        /// <value>`The importance.</value>
        public MessageImportance Importance { get; set; }

        /// <summary>
        /// 优先级
        /// </summary>
        /// <value>`The priority.</value>
        public MessagePriority Priority { get; set; }

        /// <summary>
		/// Gets or sets the X-priority.
		/// </summary>
		/// <value>The X-priority.</value>
        public XMessagePriority XPriority { get; set; }

        /// <summary>
        /// 表示发件人的邮箱地址。。
        /// </summary>
        /// <value>The sender.</value>
        public MailboxAddress Sender { get; set; }

        /// <summary>
        /// 获取邮箱地址。
        /// </summary>
        /// <value>The resent sender.</value>
        public MailboxAddress ResentSender { get; set; }

        /// <summary>
        /// 获取发件人地址列表。。
        /// </summary>
        /// <value>The from mailbox list.</value>
        public InternetAddressList From { get; set; }

        /// <summary>
        /// 获取发件人地址列表。。
        /// </summary>
        /// <value>The resent from mailbox list.</value>
        public InternetAddressList ResentFrom { get; set; }

        /// <summary>
        /// Reply to.
        /// </summary>
        /// <value>The reply to mailbox list.</value>
        public InternetAddressList ReplyTo { get; set; }

        /// <summary>
        /// 重新发送回复给
        /// </summary>
        public InternetAddressList ResentReplyTo { get; set; }

        /// <summary>
        /// To
        /// </summary>
        /// <value>`The mailboxes.</value>
        public InternetAddressList To { get; set; }

        /// <summary>
        /// 重新发送到..。
        /// </summary>
        /// <value>The resent to mailbox list.</value>
        public InternetAddressList ResentTo { get; set; }

        /// <summary>
        /// 抄送
        /// </summary>
        /// <value>The carbon copy mailbox list.</value>
        public InternetAddressList Cc { get; set; }

        /// <summary>
        /// 转发抄送
        /// </summary>
        /// <value>The resent carbon copy mailbox list.</value>
        public InternetAddressList ResentCc { get; set; }

        /// <summary>
        /// 保密抄送
        /// </summary>
        /// <value>The blind carbon copy mailbox list.</value>
        public InternetAddressList Bcc { get; set; }

        /// <summary>
        /// 转发密件抄送
        /// </summary>
        /// <value>The resent blind carbon copy mailbox list.</value>
        public InternetAddressList ResentBcc { get; set; }

        /// <summary>
        /// 主题
        /// </summary>
        /// <value>The subject.</value>
        public string Subject { get; set; }

        /// <summary>
        /// 日期
        /// </summary>
        /// <value>The date.</value>
        public DateTimeOffset Date { get; set; }

        /// <summary>
        /// 重新发送的日期
        /// </summary>
        /// <remarks>
        /// 获取消息被重定向的日期
        /// </remarks>
        /// <value>The resent date.</value>
        public DateTimeOffset ResentDate { get; set; }

        /// <summary>
        /// 参考
        /// </summary>
        /// <remarks>
        /// 指示此消息所引用的唯一消息id
        /// </remarks>
        /// <value>The message-ids that this message is a reply to.</value>
        public MessageIdList References { get; set; }

        /// <summary>
        /// 回复给
        /// </summary>
        /// <remarks>
        /// 指示此消息所回复的唯一消息id
        /// </remarks>
        /// <value>回复这条消息的消息id。</value>
        public string InReplyTo { get; set; }

        /// <summary>
        /// 消息ID
        /// </summary>
        /// <value>The message identifier.</value>
        public string MessageId { get; set; }

        /// <summary>
        /// 重新发送的消息ID
        /// </summary>
        /// <remarks>
        /// 获取重定向消息标识符。
        /// </remarks>
        /// <value>The resent message identifier.</value>
        public string ResentMessageId { get; set; }

        /// <summary>
        /// MIME版本
        /// </summary>
        /// <value>The mime version.</value>
        public Version MimeVersion { get; set; }

        /// <summary>
        /// 消息的正文。
        /// </summary>
        /// <value>The main content.</value>
        public MimeEntity Body { get; set; }

        /// <summary>
        /// 消息正文的文本/纯文本版本
        /// </summary>
        /// <value>消息体的文本/纯文本版本。</value>
        public string TextBody { get; set; }

        /// <summary>
        /// 消息正文的文本/html版本
        /// </summary>
        /// <value>消息体的文本html版本。</value>
        public string HtmlBody { get; set; }

        /// <summary>
        /// 按接收顺序列出邮件消息头的列表。
        /// </summary>
        /// <value>消息头的列表</value>
        public HeaderList Headers { get; set; }


        /// <summary>
        /// 获取属于类型 MimeEntity 的正文部分。
        /// </summary>
        /// <value>The body parts.</value>
        public IEnumerable<MimeEntity> BodyParts { get; set; }

        /// <summary>
        /// 获取附件枚举。
        /// </summary>
        /// <value>The attachments.</value>
        public IEnumerable<MimeEntity> Attachments { get; set; }
        /// <summary>
        /// emailname
        /// </summary>
        public string MailName { get; set; }
    }
}
