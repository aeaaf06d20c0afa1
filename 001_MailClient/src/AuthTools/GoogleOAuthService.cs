/*
 * Obtains a Google OAuth token for mail access and reuses a stored one while it is still valid.
 * GetOrLoginAsync is the entry point: it loads from the ITokenStore, returns a token that
 * IsExpired does not flag, tries RefreshAsync when a refresh token exists, and otherwise runs a
 * browser login. That login uses PKCE values from PkceUtil and an HttpListener on the redirect
 * address to catch the authorization code, which ExchangeCodeForTokenAsync trades for tokens at
 * the token endpoint. Only tokens obtained by refresh or login are written back to the store; a
 * null result leaves the store as it was.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace MailClient.AuthTools
{
    /// <summary>
    /// Google OAuth Service
    /// </summary>
    public class GoogleOAuthService
    {
        /// <summary>
        /// Supplies the cached token and receives every newly obtained one.
        /// </summary>
        private readonly ITokenStore _tokenStore;
        /// <summary>
        /// One HttpClient per service instance, shared by the code exchange and the refresh
        /// requests.
        /// </summary>
        private readonly HttpClient _http;

        // Google One-Account 的 client_id（你自己的 OAuth Client ID）
        private const string ClientId =
            "YOUR_CLIENT_ID.apps.googleusercontent.com";

        // Google OAuth endpoints
        private const string AuthorizationEndpoint =
            "https://accounts.google.com/o/oauth2/v2/auth";
        /// <summary>
        /// Both the code exchange and the refresh POST form-encoded data to this endpoint.
        /// </summary>
        private const string TokenEndpoint =
            "https://oauth2.googleapis.com/token";

        // 本地回调监听URL
        private const string RedirectUri =
            "http://127.0.0.1:54321/";

        // Gmail scope
        private static readonly string[] Scopes =
        {
            "https://mail.google.com/",
            "https://www.googleapis.com/auth/userinfo.email"
        };


        public GoogleOAuthService(ITokenStore tokenStore)
        {
            _tokenStore = tokenStore;
            _http = new HttpClient();
        }

        /// <summary>
        /// Returns null only when the interactive login yields no token, e.g. the user denies
        /// consent or the callback has no code. A token inside the two-minute margin of IsExpired
        /// counts as expired and goes to refresh.
        /// </summary>
        public async Task<OAuthToken> GetOrLoginAsync(CancellationToken ct)
        {
            // 1. 读取本地储存的Token
            OAuthToken token = _tokenStore.LoadToken();
            // 2. 有 Token 且未过期 → 直接返回
            if (token != null && !token.IsExpired())
            {
                return token;
            }

            // 3. 有 Token 但过期 → 尝试刷新
            if (token != null && !string.IsNullOrEmpty(token.RefreshToken))
            {
                // Only a non-success HTTP status becomes null and falls through to login;
                // exceptions from the request or from JSON parsing reach the caller.
                OAuthToken refreshed = await RefreshAsync(token.RefreshToken);
                if (refreshed != null)
                {
                    _tokenStore.SaveToken(refreshed);
                    return refreshed;
                }
                // 刷新失败 → 继续走下面的登录流程
            }

            // 4. 无 Token 或刷新失败 → 弹出浏览器登录
            OAuthToken fresh = await DoInteractiveLoginAsync(ct);
            if (fresh != null)
            {
                // Saved only when non-null, so a failed login keeps whatever was stored before,
                // including an expired token.
                _tokenStore.SaveToken(fresh);
            }
            return fresh;
        }

        private async Task<OAuthToken> DoInteractiveLoginAsync(CancellationToken ct)
        {
            // 1. 生成 PKCE 参数
            string codeVerifier = PkceUtil.GenerateCodeVerifier();          // 静态
            // The challenge is the base64url SHA-256 of the verifier. The verifier stays in memory
            // and is sent only later with the code, so the token endpoint can check that both
            // requests came from the same client.
            string codeChallenge = PkceUtil.GenerateCodeChallenge(codeVerifier); // 静态

            // 2. 构造授权 URL
            string scopeParam = System.Uri.EscapeDataString(string.Join(" ", Scopes));
            // access_type=offline together with prompt=consent makes Google return a refresh
            // token, which RefreshAsync depends on later. The challenge needs no escaping because
            // base64url uses only URL-safe characters.
            string authUrl =
                AuthorizationEndpoint +
                "?response_type=code" +
                $"&client_id={System.Uri.EscapeDataString(ClientId)}" +
                $"&redirect_uri={System.Uri.EscapeDataString(RedirectUri)}" +
                $"&scope={scopeParam}" +
                "&access_type=offline" +
                "&prompt=consent" +
                "&code_challenge_method=S256" +
                $"&code_challenge={codeChallenge}";

            // The user completes consent in the browser, and Google then redirects to RedirectUri
            // with either code or error in the query string.
            Process.Start(authUrl);
            // 3. 启动本地监听
            HttpListener listener = new HttpListener();
            // The prefix must be RedirectUri exactly, with its trailing slash, because
            // HttpListener requires prefixes that end in '/' and the same URI is sent again in the
            // code exchange.
            listener.Prefixes.Add(RedirectUri);
            listener.Start();

            // Cancelling stops the listener, which makes the pending GetContextAsync fail; the
            // filtered catch below turns that failure into an OperationCanceledException.
            using (ct.Register(() => listener.Stop()))
            {
                try
                {
                    // Waits for a single request; only the first callback is handled before the
                    // listener is stopped.
                    var context = await listener.GetContextAsync().ConfigureAwait(false);
                    HttpListenerRequest request = context.Request;

                    string code = request.QueryString["code"];
                    string error = request.QueryString["error"];

                    // 回浏览器一个提示页
                    HttpListenerResponse response = context.Response;
                    string responseHtml = "<html><body>Login success, you can close this window.</body></html>";
                    byte[] buffer = Encoding.UTF8.GetBytes(responseHtml);
                    response.ContentLength64 = buffer.Length;
                    await response.OutputStream.WriteAsync(buffer, 0, buffer.Length);
                    response.OutputStream.Close();

                    // Stopping here releases the port before the token exchange starts.
                    listener.Stop();

                    // The error check runs before the code check, so a callback that carries both
                    // is treated as a failure.
                    if (!string.IsNullOrEmpty(error))
                    {
                        // 用户拒绝等错误
                        return null;
                    }
                    if (string.IsNullOrEmpty(code))
                    {
                        return null;
                    }

                    // 4. 用 code + codeVerifier 换 Token
                    return await ExchangeCodeForTokenAsync(code, codeVerifier);
                }
                catch (System.Exception) when (ct.IsCancellationRequested)
                {
                    // Reached only when cancellation caused the failure; any other exception
                    // propagates unchanged.
                    ct.ThrowIfCancellationRequested();
                }
                finally
                {
                    listener.Stop();
                }
                return null;

            }

        }

        /// <summary>
        /// 根据 authorization code 换 access_token / refresh_token
        /// </summary>
        public async Task<OAuthToken> ExchangeCodeForTokenAsync(
            string code,
            string codeVerifier)
        {
            // redirect_uri must repeat the value used in the authorization request. code_verifier
            // is the raw verifier whose hash was sent earlier as code_challenge.
            var parameters = new List<KeyValuePair<string, string>>
            {
                new KeyValuePair<string, string>("grant_type", "authorization_code"),
                new KeyValuePair<string, string>("code", code),
                new KeyValuePair<string, string>("client_id", ClientId),
                new KeyValuePair<string, string>("redirect_uri", RedirectUri),
                new KeyValuePair<string, string>("code_verifier", codeVerifier)
            };

            var content = new FormUrlEncodedContent(parameters);
            var response = await _http.PostAsync(TokenEndpoint, content);

            // A rejected code, e.g. one that was already used or has expired, gives a non-success
            // status and so null.
            if (!response.IsSuccessStatusCode)
            {
                return null;
            }

            string json = await response.Content.ReadAsStringAsync();
            using (JsonDocument doc = JsonDocument.Parse(json))
            {
                JsonElement root = doc.RootElement;
                // GetProperty throws KeyNotFoundException if access_token or expires_in is
                // missing, so a malformed success reply surfaces as an exception, not as null.
                string accessToken = root.GetProperty("access_token").GetString();
                int expiresIn = root.GetProperty("expires_in").GetInt32();

                string refreshToken = null;
                // refresh_token is optional in the reply. Without it, GetOrLoginAsync skips
                // refresh after the next expiry and starts a fresh login.
                if (root.TryGetProperty("refresh_token", out JsonElement rtElem))
                {
                    refreshToken = rtElem.GetString();
                }

                // Expiry is stored as an absolute time. For example, expires_in 3599 received at
                // 10:00:00 UTC gives ExpiresAt 10:59:59, and IsExpired reports true from 10:57:59.
                return new OAuthToken
                {
                    AccessToken = accessToken,
                    RefreshToken = refreshToken,
                    ExpiresAt = DateTimeOffset.UtcNow.AddSeconds(expiresIn)
                };
            }
        }

        /// <summary>
        /// Uses the same endpoint with grant_type refresh_token; no verifier or client secret is
        /// sent.
        /// </summary>
        public async Task<OAuthToken> RefreshAsync(string refreshToken)
        {
            var parameters = new List<KeyValuePair<string, string>>
            {
                new KeyValuePair<string, string>("grant_type", "refresh_token"),
                new KeyValuePair<string, string>("refresh_token", refreshToken),
                new KeyValuePair<string, string>("client_id", ClientId)
            };

            var content = new FormUrlEncodedContent(parameters);
            var response = await _http.PostAsync(TokenEndpoint, content);

            if (!response.IsSuccessStatusCode)
            {
                return null;
            }

            string json = await response.Content.ReadAsStringAsync();
            using (JsonDocument doc = JsonDocument.Parse(json))
            {
                JsonElement root = doc.RootElement;
                string accessToken = root.GetProperty("access_token").GetString();
                int expiresIn = root.GetProperty("expires_in").GetInt32();

                // Only access_token and expires_in are read from the reply, so the caller's
                // refresh token is carried into the new token unchanged.
                return new OAuthToken
                {
                    AccessToken = accessToken,
                    RefreshToken = refreshToken, // 原来的保留
                    ExpiresAt = DateTimeOffset.UtcNow.AddSeconds(expiresIn)
                };
            }
        }

    }
}
