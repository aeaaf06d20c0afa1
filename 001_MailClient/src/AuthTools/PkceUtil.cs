/*
 * Builds PKCE values for the OAuth code flow: a random code verifier and its S256 challenge, both
 * as base64url text without padding.
 */
using System;
using System.Security.Cryptography;
using System.Text;

namespace MailClient.AuthTools
{
    public static class PkceUtil
    {
        public static string GenerateCodeVerifier()
        {
            RandomNumberGenerator rng = RandomNumberGenerator.Create();
            // 32 random bytes encode to 44 base64 characters with one '=' pad; trimming the pad
            // leaves a 43-character verifier.
            byte[] bytes = new byte[32];
            rng.GetBytes(bytes);
            return Base64UrlEncode(bytes);
        }

        public static string GenerateCodeChallenge(string codeVerifier)
        {
            SHA256 sha256 = SHA256.Create();
            // ASCII loses nothing here because the verifier contains only base64url characters.
            byte[] bytes = Encoding.ASCII.GetBytes(codeVerifier);
            byte[] hash = sha256.ComputeHash(bytes);
            return Base64UrlEncode(hash);
        }

        private static string Base64UrlEncode(byte[] input)
        {
            return Convert.ToBase64String(input)
                .TrimEnd('=')
                .Replace('+', '-')
                .Replace('/', '_');
        }
    }
}
