/*
 * Contract for a mail provider client: fetch messages with cancellation support, and send one
 * message with a success flag.
 */
using MimeKit;
using System.Collections.Generic;
using System.Threading;

namespace MailClient.MInterface
{
    public interface IEMail
    {
        List<MimeMessage> ReceiveMail(string username, string password, CancellationToken token);
        bool SendMessage(string username, string password, MimeMessage message);
    }
}
