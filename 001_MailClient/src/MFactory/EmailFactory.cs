/*
 * Implements IEmailFactory by handing out a fresh Gmails, Yahoos or OutLooks client on every call;
 * nothing is cached or shared between callers.
 */
using MailClient.GmailClient;
using MailClient.MInterface;
using MailClient.OutLookClient;
using MailClient.YahooClient;

namespace MailClient.MFactory
{
    public class EmailFactory : IEmailFactory
    {
        public Gmails CreateGmails()
        {
            return new Gmails();
        }

        public Yahoos CreateYahoos()
        {
            return new Yahoos();
        }

        public OutLooks CreateOutLooks()
        {
            return new OutLooks();
        }
    }
}
