/*
 * Factory contract that returns one client object per supported provider.
 */
using MailClient.GmailClient;
using MailClient.OutLookClient;
using MailClient.YahooClient;

namespace MailClient.MInterface
{
    public interface IEmailFactory
    {
        Gmails CreateGmails();
        Yahoos CreateYahoos();
        OutLooks CreateOutLooks();
    }
}
