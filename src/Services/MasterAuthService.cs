/*
 * Holds one pending verification code in static fields guarded by a lock. IssueCode replaces any
 * earlier code and sets a 10-minute expiry. TryConsume accepts it once, and any expired or wrong
 * attempt also clears it, so a new code must then be issued. RaiseMasterAdded forwards a user id
 * to subscribers.
 */
using System;
using System.Security.Cryptography;

namespace MelreRix.Services
{
    /// <summary>
    /// 主人认证服务：签发并校验一次性验证码，登记完成后通知订阅方。
    /// </summary>
    public static class MasterAuthService
    {
        /// <summary>主人登记完成时触发，参数为用户 ID。</summary>
        public static event Action<string> MasterAdded;

        private static readonly object _lock = new();
        private static string _code = "";
        private static DateTime _expiresAt = DateTime.MinValue;

        /// <summary>生成一次性验证码（6 位数字），10 分钟内有效。</summary>
        public static string IssueCode()
        {
            lock (_lock)
            {
                // The upper bound is exclusive, so codes run from 100000 to 999999 and always have
                // six digits.
                _code = RandomNumberGenerator.GetInt32(100000, 1000000).ToString();
                _expiresAt = DateTime.Now.AddMinutes(10);
                return _code;
            }
        }

        /// <summary>校验并一次性消费验证码。成功后该码立即作废。</summary>
        public static bool TryConsume(string code)
        {
            lock (_lock)
            {
                // An empty code means none was issued or it was already used or cleared.
                if (string.IsNullOrEmpty(_code)) return false;
                if (DateTime.Now > _expiresAt) { _code = ""; return false; }
                // Input is trimmed before an exact ordinal match. A wrong guess clears the code.
                if (!string.Equals(code?.Trim(), _code, StringComparison.Ordinal)) { _code = ""; return false; }
                _code = "";  // 一次性，用完即弃
                return true;
            }
        }

        /// <summary>由验证码确认路径调用，通知订阅方完成登记。</summary>
        public static void RaiseMasterAdded(string userId)
        {
            // If a handler throws, the exception is swallowed and handlers after it in the
            // invocation list do not run.
            try { MasterAdded?.Invoke(userId); } catch { }
        }
    }
}
