/*
 * Supported account providers; InsertUsers stores the member name as MailType.
 */
namespace MailClient.Model
{
    public enum EnumMailType 
    {
        Gmail,
        OutLook,
        Yahoo,
        Aol,
        Xtra
    }
}
