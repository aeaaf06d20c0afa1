/*
 * Keeps one OAuth token per email address in a file under the user's LocalApplicationData folder,
 * encrypted with DPAPI for the current Windows user. Saving serializes the token to JSON, encodes
 * it as UTF-8 and encrypts it, and loading reverses those steps in the opposite order. The
 * constructor fixes the file path once, and every method works on that single file. Any failure
 * while loading removes the file, so callers get the same null as when no token was ever stored.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace MailClient.AuthTools
{
    /// <summary>
    /// 使用 Windows DPAPI 将 Token 加密后保存到 LocalAppData 目录。
    /// 不同系统用户隔离、不同机器不通用（物理绑定）。
    /// </summary>
    public class DpapiTokenStore : ITokenStore
    {

        private readonly string _filePath;

        /// <summary>
        /// The folder is created here, before any save, so a later WriteAllBytes to _filePath does
        /// not fail on a missing directory.
        /// </summary>
        public DpapiTokenStore(string email, string appName = "PrivaliaMailApp")
        {
            // %LocalAppData%\<appName>\<email>.dat
            string dir = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                appName);
            if (!Directory.Exists(dir))
            {
                Directory.CreateDirectory(dir);
            }

            _filePath = Path.Combine(dir, $"{email}.dat");
        }

        public void SaveToken(OAuthToken token)
        {
            // A null token deletes the stored file instead of writing anything.
            if (token == null)
            {
                ClearToken();
                return;
            }

            // 序列化为 JSON
            string json = JsonSerializer.Serialize(token);

            // 编码为 bytes
            byte[] jsonBytes = Encoding.UTF8.GetBytes(json);

            // DPAPI 加密
            byte[] cipherBytes = ProtectedData.Protect(
                jsonBytes,
                null,                                   // optional entropy
                DataProtectionScope.CurrentUser);       // 绑定当前 Windows 用户

            // 写文件
            File.WriteAllBytes(_filePath, cipherBytes);
        }

        public OAuthToken LoadToken()
        {
            // A missing file is the normal no-token case; the null makes GetOrLoginAsync go on to
            // refresh or login.
            if (!File.Exists(_filePath))
            {
                return null;
            }

            try
            {
                byte[] cipherBytes = File.ReadAllBytes(_filePath);

                // DPAPI 解密
                byte[] jsonBytes = ProtectedData.Unprotect(
                    cipherBytes,
                    null,
                    DataProtectionScope.CurrentUser);

                string json = Encoding.UTF8.GetString(jsonBytes);

                return JsonSerializer.Deserialize<OAuthToken>(json);
            }
            catch
            {
                // 解密失败（换电脑/换用户/文件损坏）→ 删除脏数据
                ClearToken();
                return null;
            }

        }

        public void ClearToken()
        {
            // Delete errors are swallowed, so ClearToken never throws, and LoadToken's catch can
            // call it without a second failure escaping.
            if (File.Exists(_filePath))
            {
                try
                {
                    File.Delete(_filePath);
                }
                catch
                {
                    // ignore
                }
            }
        }
    }
}
