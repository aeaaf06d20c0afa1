/*
 * Stores a MimeMessage on disk encrypted with Windows DPAPI for the current user, and reads it
 * back. Write serializes the message to bytes, protects them and creates the file; Read loads the
 * bytes, unprotects them and parses a MimeMessage. Both must run as the same Windows user, because
 * CurrentUser scope ties the data to that account.
 */
using MimeKit;
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;

namespace MailClient.MailTools
{
    public static class tools
    {
        public static void Write(string filePath, MimeMessage mimeMessage)
        {
            // An existing file is left untouched, so a second write to the same path silently
            // keeps the first content.
            if (File.Exists(filePath))
            {
                return;
            }
            byte[] fileData;

            // 创建 MimeMessage 字节数组
            using (MemoryStream mimeStream = new MemoryStream())
            {
                mimeMessage.WriteTo(mimeStream);
                fileData = mimeStream.ToArray();
            }
            // 加密文件内容
            byte[] encryptedFileData = ProtectedData.Protect(fileData, null, DataProtectionScope.CurrentUser);
            // 写入加密数据
            using (FileStream fileStream = new FileStream(filePath, FileMode.CreateNew, FileAccess.Write))
            {
                fileStream.Write(encryptedFileData, 0, encryptedFileData.Length);
                fileStream.Flush();
            }
        }

        public static MimeMessage Read(string filePath)
        {
            if (!File.Exists(filePath))
            {
                throw new FileNotFoundException("文件不存在", filePath);
            }
            byte[] encryptedFileData;
            // 读取加密数据
            using (FileStream fileStream = new FileStream(filePath, FileMode.Open, FileAccess.Read))
            {
                long fileLength = fileStream.Length;
                // The whole file goes into one byte array, whose length is an int, so a file over
                // int.MaxValue bytes is rejected.
                if (fileLength > int.MaxValue)
                {
                    throw new InvalidOperationException("文件太大，无法一次性读取到内存中");
                }
                encryptedFileData = new byte[fileLength];
                // A single Read that returns fewer bytes than the file length is treated as a
                // failure rather than retried in a loop.
                if (fileStream.Read(encryptedFileData, 0, encryptedFileData.Length) != encryptedFileData.Length)
                {
                    throw new InvalidOperationException("无法完整读取加密数据");
                }
            }
            // 解密
            byte[] fileData;
            try
            {
                fileData = ProtectedData.Unprotect(encryptedFileData, null, DataProtectionScope.CurrentUser);
            }
            catch (CryptographicException e)
            {
                // A wrong Windows user or corrupt bytes surface as InvalidOperationException, with
                // the CryptographicException kept as the inner exception.
                throw new InvalidOperationException("解密失败，数据可能已损坏或无权限访问。", e);
            }
            // 加载 MimeMessage
            using (MemoryStream mimeStream = new MemoryStream(fileData))
            {
                return MimeMessage.Load(mimeStream);
            }
        }
    }
}
