/*
 * Holds a signed-in account and stores it as a small JSON file in local app data.
 * AccountSessionStore reads and writes that file under one lock. Load turns any failure or a
 * missing token into null, and Save writes through a temporary file. A session without a token is
 * never written; saving one deletes the file instead.
 */
using System;
using System.Globalization;
using System.IO;
using System.Text;
using Dratetra.Core;

namespace SelneZo
{
    /// <summary>已登录的账号会话（令牌 + 账号信息 + 过期时间）。</summary>
    internal sealed class AccountSession
    {
        public string Token { get; set; } = "";
        public string Email { get; set; } = "";
        public string DisplayName { get; set; } = "";
        /// <summary>服务器给出的过期时间（ISO 8601 或 Unix 秒）；空表示未给出。</summary>
        public string ExpiresAt { get; set; } = "";

        public bool HasToken => !string.IsNullOrWhiteSpace(Token);

        /// <summary>过期时间已过时为 true；没有或无法识别的过期时间交给服务器判断。</summary>
        public bool IsExpired
        {
            get
            {
                // An all-digit value is read as Unix seconds first, so "0" counts as expired.
                // Other text goes through DateTimeOffset parsing, where a time without an offset
                // is taken as UTC.
                string s = (ExpiresAt ?? "").Trim();
                if (s.Length == 0) return false;
                if (long.TryParse(s, NumberStyles.Integer, CultureInfo.InvariantCulture, out long unix))
                    return DateTimeOffset.FromUnixTimeSeconds(unix) <= DateTimeOffset.UtcNow;
                if (DateTimeOffset.TryParse(s, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out DateTimeOffset at))
                    return at <= DateTimeOffset.UtcNow;
                return false;
            }
        }
    }

    /// <summary>会话持久化：%LOCALAPPDATA%\DratetraOffice\account-session.json。</summary>
    internal static class AccountSessionStore
    {
        private static readonly object Gate = new object();

        public static string DefaultPath() =>
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "DratetraOffice", "account-session.json");

        /// <summary>读出已保存的会话；没有会话、文件损坏或没有令牌时返回 null。</summary>
        public static AccountSession Load()
        {
            try
            {
                string path = DefaultPath();
                string json;
                // The lock covers only the file read; parsing happens outside it.
                lock (Gate)
                {
                    if (!File.Exists(path)) return null;
                    json = File.ReadAllText(path, Encoding.UTF8);
                }
                // A session is returned only when a non-blank token is present; the other fields
                // fall back to empty strings.
                if (!JsonLite.TryGetString(json, "token", out string token) || string.IsNullOrWhiteSpace(token)) return null;
                JsonLite.TryGetString(json, "email", out string email);
                JsonLite.TryGetString(json, "display_name", out string displayName);
                JsonLite.TryGetString(json, "expires_at", out string expiresAt);
                return new AccountSession { Token = token, Email = email ?? "", DisplayName = displayName ?? "", ExpiresAt = expiresAt ?? "" };
            }
            catch { return null; }
        }

        public static void Save(AccountSession session)
        {
            if (session == null || !session.HasToken) { Clear(); return; }
            string json = "{\"token\":\"" + JsonLite.Esc(session.Token)
                + "\",\"email\":\"" + JsonLite.Esc(session.Email)
                + "\",\"display_name\":\"" + JsonLite.Esc(session.DisplayName)
                + "\",\"expires_at\":\"" + JsonLite.Esc(session.ExpiresAt) + "\"}";
            string path = DefaultPath();
            lock (Gate)
            {
                Directory.CreateDirectory(Path.GetDirectoryName(path));
                // The content goes to a uniquely named temporary file first, so the real file is
                // replaced only by complete content.
                string tmp = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
                File.WriteAllText(tmp, json, new UTF8Encoding(false));
                // File.Move without overwrite throws when the target exists, so the old file is
                // deleted first.
                if (File.Exists(path)) File.Delete(path);
                File.Move(tmp, path);
            }
        }

        /// <summary>退出登录：删除已保存的会话。</summary>
        public static void Clear()
        {
            lock (Gate)
            {
                // Errors are swallowed, so sign-out always completes from the caller's view.
                try { File.Delete(DefaultPath()); } catch { }
            }
        }
    }
}
