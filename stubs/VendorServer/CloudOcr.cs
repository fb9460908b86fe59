// Stand-in vendor server area: cloud OCR — runs the project's own Dratetra.OCR on the upload as a two-phase job and answers a doc plan; billed from the account wallet (unpaid: 402).
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading.Tasks;
using Dratetra.OCR;

namespace VendorServer
{
    // POST /api/ocr/analyze (multipart mode/output/request_id/client_version/image, bearer session) → 202 {request_id, poll_after_ms};
    // GET /api/ocr/analyze/{id} → processing | succeeded {doc_plan, usage} | refunded {error_code}; POST /api/ocr/feedback.
    // The price is held from the wallet when the job is accepted and given back when it fails.
    public static class CloudOcr
    {
        private const long PriceCents = 20;
        private const int MaxImageBytes = 10 * 1024 * 1024;
        private const int PollAfterMs = 300;
        private static readonly object EngineGate = new object();

        private sealed class Job { public string Email = "", Result = ""; }
        private static readonly Dictionary<string, Job> Jobs = new Dictionary<string, Job>(StringComparer.Ordinal);

        public static bool Handle(HttpListenerContext ctx, ServerState st)
        {
            string path = ctx.Request.Url.AbsolutePath;
            if (ServerState.Is(ctx, "POST", "/api/ocr/analyze")) { Analyze(ctx, st); return true; }
            if (ServerState.Is(ctx, "POST", "/api/ocr/feedback")) { Feedback(ctx, st); return true; }
            if (ctx.Request.HttpMethod == "GET" && path.StartsWith("/api/ocr/analyze/", StringComparison.Ordinal))
            {
                Poll(ctx, Uri.UnescapeDataString(path.Substring("/api/ocr/analyze/".Length)));
                return true;
            }
            return false;
        }

        private static bool Authorized(HttpListenerContext ctx, out string email)
        {
            email = Account.SessionEmail(ctx) ?? "";
            if (email.Length > 0) return true;
            ServerState.Reply(ctx, 401, "{\"error\":\"登录已失效，请重新登录\"}");
            return false;
        }

        private static void Analyze(HttpListenerContext ctx, ServerState st)
        {
            if (!Authorized(ctx, out string email)) return;
            Dictionary<string, (string? FileName, byte[] Data)> form;
            try { form = ReadMultipart(ctx); }
            catch (FormatException) { ServerState.Reply(ctx, 400, "{\"error\":\"请求格式错误\"}"); return; }
            if (!form.TryGetValue("image", out var image) || image.Data.Length == 0) { ServerState.Reply(ctx, 400, "{\"error\":\"缺少图片\"}"); return; }
            if (image.Data.Length > MaxImageBytes) { ServerState.Reply(ctx, 413, "{\"error\":\"图片过大，最大 10MB\"}"); return; }
            string Text(string name) => form.TryGetValue(name, out var v) ? Encoding.UTF8.GetString(v.Data).Trim() : "";
            string requestId = Text("request_id");
            if (requestId.Length == 0 || requestId.Length > 64 || requestId.Any(c => !char.IsLetterOrDigit(c) && c != '-' && c != '_'))
                requestId = Guid.NewGuid().ToString("N");
            lock (Jobs)
            {
                if (Jobs.ContainsKey(requestId)) { ServerState.Reply(ctx, 409, "{\"error\":\"识别作业已存在\",\"request_id\":\"" + requestId + "\"}"); return; }
                if (!Account.Charge(st, email, PriceCents, out long balance))
                {
                    ServerState.Reply(ctx, 402, "{\"error\":\"余额不足，请先充值\",\"required_cents\":" + PriceCents + ",\"balance_cents\":" + balance + "}");
                    return;
                }
                Jobs[requestId] = new Job { Email = email };
            }
            string ext = Path.GetExtension(image.FileName ?? "");
            string file = Path.Combine(Path.GetTempPath(), "vendor-ocr-" + requestId + (ext.Length > 0 && ext.Length <= 5 ? ext : ".png"));
            File.WriteAllBytes(file, image.Data);
            string mode = Text("mode");
            Task.Run(() => Run(st, requestId, email, file, mode));
            ServerState.Reply(ctx, 202, "{\"request_id\":\"" + requestId + "\",\"poll_after_ms\":" + PollAfterMs + "}");
        }

        private static void Run(ServerState st, string requestId, string email, string file, string mode)
        {
            var sw = Stopwatch.StartNew();
            string result;
            try
            {
                string? plan;
                lock (EngineGate) plan = mode.IndexOf("table", StringComparison.OrdinalIgnoreCase) >= 0 ? TablePlan(file) : TextPlan(file);
                if (plan == null)
                {
                    Account.Charge(st, email, -PriceCents, out _);
                    result = "{\"status\":\"refunded\",\"request_id\":\"" + requestId + "\",\"error_code\":\"no_content\"}";
                }
                else
                {
                    long balance = Account.Balance(st, email);
                    result = "{\"status\":\"succeeded\",\"request_id\":\"" + requestId + "\",\"doc_plan\":" + plan
                        + ",\"usage\":{\"quoted_cents\":" + PriceCents + ",\"charged_cents\":" + PriceCents + ",\"balance_cents\":" + balance
                        + ",\"balance_yuan\":\"" + (balance / 100m).ToString("0.##", CultureInfo.InvariantCulture)
                        + "\",\"provider\":\"dratetra-ocr\",\"model\":\"PP-OCRv4\",\"latency_ms\":" + sw.ElapsedMilliseconds + ",\"cached\":false}}";
                }
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine("ocr " + requestId + " failed: " + ex.GetType().Name + ": " + ex.Message);
                Account.Charge(st, email, -PriceCents, out _);
                result = "{\"status\":\"refunded\",\"request_id\":\"" + requestId + "\",\"error_code\":\"provider_error\"}";
            }
            finally
            {
                try { File.Delete(file); } catch { }
            }
            lock (Jobs) Jobs[requestId].Result = result;
        }

        // Text plan: the recognised lines as the text and one paragraph block each.
        private static string? TextPlan(string file)
        {
            OcrTextResult text = OcrEngine.Recognize(file);
            var lines = text.Lines.Where(l => !string.IsNullOrWhiteSpace(l)).ToList();
            if (lines.Count == 0) return null;
            return "{\"version\":\"1.0\",\"doc_type\":\"document\",\"title\":" + Account.J(lines[0]) + ",\"text\":" + Account.J(string.Join("\n", lines))
                + ",\"confidence\":" + (text.AverageScore ?? 0).ToString("0.####", CultureInfo.InvariantCulture)
                + ",\"provider\":\"dratetra-ocr\",\"blocks\":[" + string.Join(",", lines.Select(l => "{\"type\":\"paragraph\",\"text\":" + Account.J(l) + "}")) + "]}";
        }

        // Table plan: the rebuilt grid with its merges and title/header rows.
        private static string? TablePlan(string file)
        {
            OcrTableLayout layout = OcrEngine.RecognizeTableLayout(file);
            int rows = layout.Cells.GetLength(0), cols = layout.Cells.GetLength(1);
            if (rows == 0 || cols == 0) return null;
            var cells = new List<string>();
            var text = new List<string>();
            for (int r = 0; r < rows; r++)
            {
                var row = Enumerable.Range(0, cols).Select(c => layout.Cells[r, c] ?? "").ToList();
                cells.Add("[" + string.Join(",", row.Select(Account.J)) + "]");
                text.Add(string.Join("\t", row));
            }
            string merges = string.Join(",", layout.Merges.Select(m => "{\"r1\":" + m.RowStart + ",\"c1\":" + m.ColStart + ",\"r2\":" + m.RowEnd + ",\"c2\":" + m.ColEnd + "}"));
            return "{\"version\":\"1.0\",\"doc_type\":\"table\",\"title\":" + Account.J(layout.Title ?? "") + ",\"text\":" + Account.J(string.Join("\n", text))
                + ",\"provider\":\"dratetra-ocr\",\"table\":{\"title_rows\":" + layout.TitleRows + ",\"header_rows\":" + layout.HeaderRows
                + ",\"cells\":[" + string.Join(",", cells) + "],\"merges\":[" + merges + "]}}";
        }

        private static void Poll(HttpListenerContext ctx, string requestId)
        {
            if (!Authorized(ctx, out string email)) return;
            Job? job;
            lock (Jobs) Jobs.TryGetValue(requestId, out job);
            if (job == null || job.Email != email) { ServerState.Reply(ctx, 404, "{\"error\":\"识别作业不存在\"}"); return; }
            string result;
            lock (Jobs) result = job.Result;
            ServerState.Reply(ctx, 200, result.Length > 0 ? result
                : "{\"status\":\"processing\",\"request_id\":\"" + requestId + "\",\"poll_after_ms\":" + PollAfterMs + "}");
        }

        private static void Feedback(HttpListenerContext ctx, ServerState st)
        {
            if (!Authorized(ctx, out string email)) return;
            string body = ServerState.ReadBody(ctx);
            string requestId = Dratetra.Core.JsonLite.TryGetString(body, "request_id", out string id) ? id : "";
            bool known;
            lock (Jobs) known = Jobs.TryGetValue(requestId, out var job) && job.Email == email;
            if (!known) { ServerState.Reply(ctx, 404, "{\"error\":\"识别作业不存在\"}"); return; }
            lock (st.Gate) File.AppendAllText(st.PathOf("ocr-feedback.jsonl"), body.Replace("\n", " ") + "\n", new UTF8Encoding(false));
            ServerState.Reply(ctx, 200, "{\"ok\":true}");
        }

        // multipart/form-data: name → (file name, bytes).
        private static Dictionary<string, (string? FileName, byte[] Data)> ReadMultipart(HttpListenerContext ctx)
        {
            string type = ctx.Request.ContentType ?? "";
            int at = type.IndexOf("boundary=", StringComparison.OrdinalIgnoreCase);
            if (!type.StartsWith("multipart/form-data", StringComparison.OrdinalIgnoreCase) || at < 0) throw new FormatException();
            byte[] delimiter = Encoding.ASCII.GetBytes("--" + type.Substring(at + 9).Split(';')[0].Trim().Trim('"'));
            byte[] body;
            using (var ms = new MemoryStream()) { ctx.Request.InputStream.CopyTo(ms); body = ms.ToArray(); }
            var parts = new Dictionary<string, (string?, byte[])>(StringComparer.Ordinal);
            int pos = IndexOf(body, delimiter, 0);
            if (pos < 0) throw new FormatException();
            while (true)
            {
                int start = pos + delimiter.Length;
                if (start + 1 < body.Length && body[start] == '-' && body[start + 1] == '-') break;
                int headerEnd = IndexOf(body, Encoding.ASCII.GetBytes("\r\n\r\n"), start);
                int next = IndexOf(body, delimiter, start);
                if (headerEnd < 0 || next < 0 || headerEnd > next) throw new FormatException();
                string headers = Encoding.UTF8.GetString(body, start, headerEnd - start);
                int dataStart = headerEnd + 4, dataEnd = next - 2; // CRLF before the delimiter
                string? name = Param(headers, "name"), fileName = Param(headers, "filename");
                if (name != null && dataEnd >= dataStart)
                {
                    var data = new byte[dataEnd - dataStart];
                    Buffer.BlockCopy(body, dataStart, data, 0, data.Length);
                    parts[name] = (fileName, data);
                }
                pos = next;
            }
            return parts;
        }

        private static string? Param(string headers, string key)
        {
            foreach (string piece in headers.Split(new[] { ';', '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries))
            {
                string p = piece.Trim();
                if (p.StartsWith(key + "=", StringComparison.OrdinalIgnoreCase)) return p.Substring(key.Length + 1).Trim('"');
            }
            return null;
        }

        private static int IndexOf(byte[] hay, byte[] needle, int from)
        {
            for (int i = from; i <= hay.Length - needle.Length; i++)
            {
                int j = 0;
                while (j < needle.Length && hay[i + j] == needle[j]) j++;
                if (j == needle.Length) return i;
            }
            return -1;
        }
    }
}
