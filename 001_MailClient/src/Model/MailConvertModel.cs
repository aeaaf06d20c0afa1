namespace MailClient.Model
{
    /// <summary>
    /// Flattened text form of a message. Addresses, date and attachment data are kept as plain
    /// strings, not parsed types, so any formatting is up to whoever fills them.
    /// </summary>
    public class MailConvertModel
    {
        /// <summary>
        /// messageid
        /// </summary>
        public string MessageId { get; set; }
        /// <summary>
        /// 邮件标题
        /// </summary>
        public string Subject { get; set; }
        /// <summary>
        /// 邮件发送者
        /// </summary>
        public string Froms { get; set; }
        /// <summary>
        /// 邮件接受者
        /// </summary>
        public string Tos { get; set; }
        /// <summary>
        /// 邮件CC 抄送
        /// </summary>
        public string CCs { get; set; }
        /// <summary>
        /// 邮件Html 文本
        /// </summary>
        public string HtmlBody { get; set; }
        /// <summary>
        /// 邮件发送时间
        /// </summary>
        public string Date { get; set; }
        /// <summary>
        /// attachment path
        /// </summary>
        public string AttachMentsPath { get; set; }
        /// <summary>
        /// attachment name
        /// </summary>
        public string AttachName { get; set; }

        public bool State { get; set; }
    }
}
