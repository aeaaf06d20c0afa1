/*
 * Pairs an attachment's file name with its MIME entity.
 */
using MimeKit;

namespace MailClient.Model
{
    public class AttachModel
    {
        public string FileName { get; set; }

        public MimeEntity AttachMents { get; set; }
    }
}
