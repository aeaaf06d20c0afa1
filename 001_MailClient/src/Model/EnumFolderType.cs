/*
 * Mail folder kinds: inbox, outbox, junk and drafts.
 */
namespace MailClient.Model
{
    public enum EnumFolderType
    {
        Inbox,
        Outbox,
        Junk,
        Drafts,
    }
}
