/*
 * Persistence contract for a single OAuth token: save, load, clear.
 */
namespace MailClient.AuthTools
{
    public interface ITokenStore
    {
        void SaveToken(OAuthToken token);
        OAuthToken LoadToken();
        void ClearToken();
    }
}
