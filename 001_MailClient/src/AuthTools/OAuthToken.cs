using System;

namespace MailClient.AuthTools
{
    /// <summary>
    /// Description:用于对Token进行处理
    /// </summary>
    public class OAuthToken
    {
        /// <summary>
        /// 访问Token
        /// </summary>
        public string AccessToken { get; set; }
        /// <summary>
        /// 刷新Token
        /// </summary>
        public string RefreshToken { get; set; }
        /// <summary>
        /// Token过期的时间
        /// </summary>
        public DateTimeOffset ExpiresAt { get; set; }

        /// <summary>
        /// Reports expiry two minutes early, so a token ending 10:00 UTC counts as expired from
        /// 09:58.
        /// </summary>
        public bool IsExpired()
        {
            // 提前 2 分钟判定为“即将过期”
            return DateTimeOffset.UtcNow >= ExpiresAt.AddMinutes(-2);
        }
    }
}
