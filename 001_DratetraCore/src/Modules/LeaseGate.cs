/*
 * Decides whether an installed module may run, based on a time-limited lease kept per module in a
 * JSON file under local application data. Check uses the stored lease until it expires, then asks
 * the server for a new one and saves it on success. If the server gives no lease, an expired
 * stored lease still passes during a grace period. A server 403 becomes a revocation error, and a
 * lease whose tier is "frozen" is refused.
 */
using System;
using System.IO;
using System.Net.Http;
using System.Text;
using Dratetra.Core.Common;

namespace Dratetra.Core.Modules
{
    /// <summary>模块租约校验。</summary>
    public static class LeaseGate
    {
        private const int LeaseDays = 7;
        /// <summary>
        /// Grace window after Expires during which an expired stored lease still passes when no new
        /// lease is obtained: 7 × 86400 = 604800 seconds.
        /// </summary>
        private const int GraceDays = 7;

        private sealed class Lease
        {
            public long Issued;
            public long Expires;
            public string Tier = "";
        }

        // ---- 租约检查（先读本地缓存，仅过期才联网；失联 + 宽限内放行） ----
        public static ModuleRunResult Check(string moduleId, string installId, string mallBase)
        {
            try
            {
                string storeDir = Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "DratetraOffice");
                Directory.CreateDirectory(storeDir);
                string path = Path.Combine(storeDir, "lease-" + moduleId + ".json");
                long now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();

                long lastIssued;
                Lease lease = ReadLease(path, out lastIssued);
                // A stored lease is used with no network call until now reaches its Expires time,
                // measured in Unix seconds.
                if (lease == null || now >= lease.Expires)
                {
                    Lease fresh = FetchLease(mallBase, installId, moduleId);
                    if (fresh != null)
                    {
                        // A new lease issued earlier than the one on disk counts as clock
                        // rollback. With a stored issued value of 1000, a fetched 900 fails, while
                        // a fetched 1000 or later passes.
                        if (lastIssued > 0 && fresh.Issued < lastIssued)
                        {
                            return ModuleRunResult.Fail("模块授权异常：检测到时间回拨。");
                        }
                        if (lastIssued > fresh.Issued)
                        {
                            fresh.Issued = lastIssued;
                        }
                        WriteLease(path, fresh);
                        lease = fresh;
                    }
                    else
                    {
                        if (lease == null)
                        {
                            return ModuleRunResult.Fail("模块授权检查失败：无法连接服务器，请联网后重试。");
                        }
                        // Example: with Expires at E, a check at E plus three days passes and one
                        // at E plus eight days fails.
                        if (now >= lease.Expires + (long)GraceDays * 86400)
                        {
                            return ModuleRunResult.Fail("模块授权已过期，请联网后重新验证。");
                        }
                    }
                }
                if (lease != null && lease.Tier == "frozen")
                {
                    return ModuleRunResult.Fail("模块授权已被冻结。");
                }
                return ModuleRunResult.Ok();
            }
            catch (DratetraException wx)
            {
                // DratetraException messages are already meant for users, such as the revocation
                // text from FetchLease, so they are passed through unchanged.
                return ModuleRunResult.Fail(wx.Message);
            }
            catch (Exception ex)
            {
                // Other failures end here with the exception text appended, including a request
                // that times out or returns a non-success status other than 403.
                return ModuleRunResult.Fail("模块授权检查失败：" + ex.Message);
            }
        }

        private static Lease ReadLease(string path, out long lastIssued)
        {
            lastIssued = 0;
            if (!File.Exists(path))
            {
                return null;
            }
            try
            {
                string json = File.ReadAllText(path, Encoding.UTF8);
                var lease = new Lease
                {
                    Issued = LongField(json, "issued"),
                    Expires = LongField(json, "expires"),
                    Tier = StrField(json, "tier")
                };
                lastIssued = lease.Issued;
                // A file without a positive expires value counts as no lease, but lastIssued is
                // still reported from it.
                return lease.Expires > 0 ? lease : null;
            }
            catch
            {
                return null;
            }
        }

        private static void WriteLease(string path, Lease lease)
        {
            // Built by string concatenation. ReadLease reads back only issued, expires and tier.
            string json =
                "{\"install_id\":\"\",\"module\":\"\",\"issued\":" + lease.Issued
                + ",\"expires\":" + lease.Expires + ",\"tier\":\"" + lease.Tier + "\"}";
            File.WriteAllText(path, json, Encoding.UTF8);
        }

        public static string BuildLeaseUrl(string mallBase)
        {
            // Trailing slashes and one trailing /modules segment are removed before the lease path
            // is added, so base/modules/ becomes base/api/v1/module/lease.
            string u = mallBase.TrimEnd('/');
            if (u.EndsWith("/modules", StringComparison.OrdinalIgnoreCase))
            {
                u = u.Substring(0, u.Length - "/modules".Length);
            }
            return u + "/api/v1/module/lease";
        }

        private static Lease FetchLease(string mallBase, string installId, string moduleId)
        {
            if (string.IsNullOrEmpty(mallBase))
            {
                // With no mall base, no request is made, and Check handles the result like an
                // unreachable server.
                return null;
            }
            string url = BuildLeaseUrl(mallBase);
            string body = "{\"install_id\":\"" + installId + "\",\"module\":\"" + moduleId + "\"}";
            using (var client = new HttpClient())
            {
                client.Timeout = TimeSpan.FromSeconds(10);
                HttpResponseMessage response = client.PostAsync(
                    url, new StringContent(body, Encoding.UTF8, "application/json")).GetAwaiter().GetResult();
                try
                {
                    if (response.StatusCode == System.Net.HttpStatusCode.Forbidden)
                    {
                        throw new DratetraException("模块授权已被吊销。");
                    }
                    response.EnsureSuccessStatusCode();
                    string json = response.Content.ReadAsStringAsync().GetAwaiter().GetResult();
                    int at = json.IndexOf("\"lease\":", StringComparison.Ordinal);
                    if (at < 0)
                    {
                        return null;
                    }
                    // Takes the text from the first brace after the lease key up to the next
                    // closing brace, so the lease object is expected to hold only flat fields.
                    int open = json.IndexOf('{', at);
                    int close = open < 0 ? -1 : json.IndexOf('}', open);
                    if (open < 0 || close < 0)
                    {
                        return null;
                    }
                    string obj = json.Substring(open, close - open + 1);
                    var lease = new Lease
                    {
                        Issued = LongField(obj, "issued"),
                        Expires = LongField(obj, "expires"),
                        Tier = StrField(obj, "tier")
                    };
                    return lease.Expires > 0 ? lease : null;
                }
                finally
                {
                    if (response != null)
                    {
                        response.Dispose();
                    }
                }
            }
        }

        private static long LongField(string json, string name)
        {
            int at = json.IndexOf("\"" + name + "\"", StringComparison.Ordinal);
            if (at < 0)
            {
                return 0;
            }
            int colon = json.IndexOf(':', at);
            if (colon < 0)
            {
                return 0;
            }
            colon++;
            // Skips spaces and an opening quote so that both 123 and "123" parse. Only digits are
            // read after that, so when there are none, the empty substring fails TryParse and 0 is
            // returned.
            while (colon < json.Length && (json[colon] == ' ' || json[colon] == '"'))
            {
                colon++;
            }
            int end = colon;
            while (end < json.Length && json[end] >= '0' && json[end] <= '9')
            {
                end++;
            }
            long value;
            return long.TryParse(json.Substring(colon, end - colon), out value) ? value : 0;
        }

        private static string StrField(string json, string name)
        {
            int at = json.IndexOf("\"" + name + "\"", StringComparison.Ordinal);
            if (at < 0)
            {
                return "";
            }
            // The key with its quotes spans name.Length + 2 characters, so the search starts just
            // after the key and finds the value's opening quote. For example, "tier":"frozen"
            // gives frozen.
            int quote = json.IndexOf('"', at + name.Length + 2);
            if (quote < 0)
            {
                return "";
            }
            int end = json.IndexOf('"', quote + 1);
            return end < 0 ? "" : json.Substring(quote + 1, end - quote - 1);
        }
    }
}
