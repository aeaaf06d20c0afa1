/*
 * Runs the Gmail OAuth path end to end against GmailStandIn. A PKCE verifier and its S256
 * challenge are made, the authorize endpoint is called as a browser would to obtain a code, and
 * GoogleOAuthService exchanges the code and verifier for a token kept in a DpapiTokenStore. Gmails
 * then receives or sends over XOAUTH2 with the stored token, refreshing it first when it has
 * expired, or with a mechanism the caller supplies. Failures are reported through the errors
 * callback rather than thrown. The tests also check that a wrong verifier gets no token and that a
 * refused token fails both receive and send.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using MailClient.AuthTools;
using MailClient.DB;
using MailClient.GmailClient;
using MailClient.MFactory;
using MailClient.Model;
using MailClient.Tool;
using MailKit.Security;
using MimeKit;
using Xunit;

namespace MailClient.Tests
{
    /// <summary>
    /// Shares one GmailStandIn with GmailPasswordTests; xunit creates it once for the collection
    /// and disposes it afterwards.
    /// </summary>
    [Collection("Gmail stand-in")]
    public class GmailOAuthTests
    {
        // GoogleOAuthService's client_id and redirect_uri, which the token request repeats.
        private const string ClientId = "YOUR_CLIENT_ID.apps.googleusercontent.com";
        private const string RedirectUri = "http://127.0.0.1:54321/";
        private const string User = "oauth@gmail.com";

        private readonly GmailStandIn standIn;
        private readonly Gmails gmails = new EmailFactory().CreateGmails();
        /// <summary>
        /// The store is keyed by account and app name, so every test here reads and writes the same
        /// saved token, and each test saves or clears it before relying on it.
        /// </summary>
        private readonly DpapiTokenStore store = new DpapiTokenStore(User, "PrivaliaMailApp");
        private readonly List<string> errors = new List<string>();

        public GmailOAuthTests(GmailStandIn standIn)
        {
            this.standIn = standIn;
        }

        /// <summary>Plays the browser: signs the user in at the authorize endpoint and returns the code.</summary>
        private static async Task<string> AuthorizationCode(string codeChallenge)
        {
            string url = "https://accounts.google.com/o/oauth2/v2/auth?response_type=code&code_challenge_method=S256" +
                         "&client_id=" + Uri.EscapeDataString(ClientId) + "&redirect_uri=" + Uri.EscapeDataString(RedirectUri) +
                         "&code_challenge=" + codeChallenge + "&login_hint=" + Uri.EscapeDataString(User);
            // Redirects are not followed, so the 302 response itself comes back and its Location
            // query carries the code.
            using (var browser = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false }))
            {
                HttpResponseMessage response = await browser.GetAsync(url);
                Assert.Equal(HttpStatusCode.Found, response.StatusCode);
                // Takes the first code parameter, up to the next ampersand; if there is none, the
                // group is empty and an empty string is returned.
                return Regex.Match(response.Headers.Location.Query, "[?&]code=([^&]+)").Groups[1].Value;
            }
        }

        private async Task<OAuthToken> SignIn()
        {
            string verifier = PkceUtil.GenerateCodeVerifier();
            string code = await AuthorizationCode(PkceUtil.GenerateCodeChallenge(verifier));
            // The verifier whose challenge went to the authorize call must be presented here,
            // otherwise no token is issued, as the last test shows.
            return await new GoogleOAuthService(store).ExchangeCodeForTokenAsync(code, verifier);
        }

        [Fact]
        public async Task ExpiredTokenIsRefreshedAndUnseenMailReceivedOverXoauth2()
        {
            new DBOperate().InsertUsers(new AccountModel { UserName = User, MailAccountName = User, MailType = EnumMailType.Gmail });
            // The seen flags are false, true, false, so only messages 0 and 2 are unseen, and a
            // new-mail receive must return exactly those two.
            List<MimeMessage> seeded = standIn.Seed(User, false, true, false);
            OAuthToken token = await SignIn();
            Assert.NotNull(token.RefreshToken);
            // Back-dating the expiry by an hour forces a refresh before connecting; the new access
            // token must be saved along with the unchanged refresh token.
            token.ExpiresAt = DateTimeOffset.UtcNow.AddHours(-1);
            store.SaveToken(token);
            var progress = new List<string>();

            List<MimeMessage> received = await gmails.ReceiveGmailNewMailAsync(User, null, CancellationToken.None, (n, total) => progress.Add(n + "/" + total), errors.Add);

            Assert.Empty(errors);
            Assert.Equal(new[] { seeded[0].Subject, seeded[2].Subject }, received.Select(m => m.Subject));
            // The progress callback receives the number done and the total, starting at 0/2 before
            // the first message and ending at 2/2.
            Assert.Equal(new[] { "0/2", "1/2", "2/2" }, progress);
            Assert.Equal(received.Select(m => m.Subject), new DBOperate().GetAllMimeMessage(User, "inbox").Select(m => m.MessageSubject));
            OAuthToken refreshed = store.LoadToken();
            Assert.NotEqual(token.AccessToken, refreshed.AccessToken);
            Assert.Equal(token.RefreshToken, refreshed.RefreshToken);
            Assert.False(refreshed.IsExpired());
        }

        [Fact]
        public async Task UnexpiredTokenIsUsedAsItIsToSend()
        {
            OAuthToken token = await SignIn();
            store.SaveToken(token);
            MimeMessage message = MessageTool.CreateMessage("<p>by OAuth</p>", "Sent by OAuth", User,
                new List<string> { "receiver@gmail.com" }, new List<string>(), new List<string>());

            Assert.True(await gmails.SendGmailMessageAsync(User, null, message, CancellationToken.None, errors.Add));

            Assert.Empty(errors);
            Assert.Single(standIn.Inbox("receiver@gmail.com"), m => m.Subject == "Sent by OAuth");
            // An unexpired token is used as it is, so the stored access token is the same after
            // sending.
            Assert.Equal(token.AccessToken, store.LoadToken().AccessToken);

            // A caller's own mechanism with a valid token is used, even with nothing in the store.
            store.ClearToken();
            message.Subject = "Sent by the caller's mechanism";
            Assert.True(await gmails.SendGmailMessageAsync(User, new SaslMechanismOAuth2(User, token.AccessToken), message, CancellationToken.None, errors.Add));
            Assert.Empty(errors);
            Assert.Single(standIn.Inbox("receiver@gmail.com"), m => m.Subject == message.Subject);
        }

        [Fact]
        public async Task WrongVerifierGetsNoTokenAndARefusedTokenFailsReceiveAndSend()
        {
            string code = await AuthorizationCode(PkceUtil.GenerateCodeChallenge(PkceUtil.GenerateCodeVerifier()));
            // The code belongs to the challenge of one verifier while a freshly generated verifier
            // is presented, so the exchange returns null instead of throwing.
            Assert.Null(await new GoogleOAuthService(store).ExchangeCodeForTokenAsync(code, PkceUtil.GenerateCodeVerifier()));

            // An access token with a future expiry is not refreshed, so the server's refusal is
            // what both calls meet: receive gives an empty list, send gives false, and each adds
            // one error.
            store.SaveToken(new OAuthToken { AccessToken = "ya29.not-issued", RefreshToken = "1//not-issued", ExpiresAt = DateTimeOffset.UtcNow.AddHours(1) });
            MimeMessage message = MessageTool.CreateMessage("x", "Refused by OAuth", User,
                new List<string> { "receiver@gmail.com" }, new List<string>(), new List<string>());

            Assert.Empty(await gmails.ReceiveGmailNewMailAsync(User, null, CancellationToken.None, null, errors.Add));
            Assert.False(await gmails.SendGmailMessageAsync(User, null, message, CancellationToken.None, errors.Add));
            Assert.Equal(2, errors.Count);
            Assert.DoesNotContain(standIn.Inbox("receiver@gmail.com"), m => m.Subject == "Refused by OAuth");
        }
    }
}
