/*
 * Serves a small JSON API on the loopback interface. A background thread accepts TCP connections
 * and hands each one to the thread pool. There Serve reads the request head up to the blank line,
 * then exactly Content-Length body bytes, routes by method and path to the JobManager, and writes
 * one JSON reply before closing. Any exception while serving is logged and the connection is
 * closed with no reply.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace Dratetra.DemoBridge {
    /// <summary>
    /// 本机 HTTP 接口（只绑定 127.0.0.1），每个请求一个连接：
    /// POST /build 提交稿单，GET /job/{id} 查询进度，GET /health 查看排队数。
    /// </summary>
    internal sealed class HttpServer {
        private readonly JobManager _jobs;
        private readonly int _port;

        public HttpServer(JobManager jobs, int port) {
            _jobs = jobs;
            _port = port;
        }

        // 端口被占用时在调用线程上抛出；之后的接收和处理都在后台线程。
        public void Start() {
            var listener = new TcpListener(IPAddress.Loopback, _port);
            listener.Start();
            // The accept loop never ends; because it runs on a background thread, it does not keep
            // the process alive.
            new Thread(delegate() {
                while (true) {
                    TcpClient client = listener.AcceptTcpClient();
                    ThreadPool.QueueUserWorkItem(delegate { Serve(client); });
                }
            }) { IsBackground = true, Name = "dratetra-bridge-http" }.Start();
        }

        private void Serve(TcpClient client) {
            try {
                using (client)
                using (var stream = client.GetStream()) {
                    // A client that stalls for 30 s makes the read throw, and the catch below logs
                    // it.
                    stream.ReadTimeout = 30000;
                    string[] head = ReadHead(stream).Split(new[] { "\r\n" }, StringSplitOptions.None);
                    // A request line such as "GET /job/42 HTTP/1.1" splits into the method "GET"
                    // and the target "/job/42".
                    string[] line = head[0].Split(' ');
                    int length = 0;
                    // Every head line is checked, and the last Content-Length header wins. An
                    // unparsable value sets length to 0, and a negative one becomes an empty body
                    // below.
                    foreach (string h in head) {
                        int colon = h.IndexOf(':');
                        if (colon > 0 && h.Substring(0, colon).Trim().Equals("Content-Length", StringComparison.OrdinalIgnoreCase))
                            int.TryParse(h.Substring(colon + 1).Trim(), out length);
                    }
                    var body = new byte[Math.Max(0, length)];
                    // Read can return fewer bytes than asked, so this loops until the body is
                    // full; a return of 0 means the client closed early.
                    for (int got = 0, n; got < body.Length; got += n)
                        if ((n = stream.Read(body, got, body.Length - got)) <= 0) throw new IOException("请求体不完整");
                    int status;
                    object reply = Route(line[0], line.Length > 1 ? line[1] : "/", Encoding.UTF8.GetString(body), out status);
                    byte[] payload = Encoding.UTF8.GetBytes(Json.Serialize(reply));
                    // Content-Length is the UTF-8 byte count of the payload, not its character
                    // count, since Chinese text takes several bytes per character.
                    byte[] header = Encoding.ASCII.GetBytes("HTTP/1.1 " + status + " " + Reason(status) + "\r\n"
                        + "Content-Type: application/json; charset=utf-8\r\nContent-Length: " + payload.Length
                        + "\r\nConnection: close\r\n\r\n");
                    stream.Write(header, 0, header.Length);
                    stream.Write(payload, 0, payload.Length);
                }
            } catch (Exception exc) {
                Log.Write("[http] " + exc.Message);
            }
        }

        private object Route(string method, string path, string body, out int status) {
            status = 200;
            // The query string is ignored, so "/health?x=1" routes as "/health".
            int q = path.IndexOf('?');
            if (q >= 0) path = path.Substring(0, q);
            if (method == "POST" && path == "/build") {
                try {
                    string id = _jobs.Submit(SpecValidator.Validate(Json.Deserialize(body)));
                    return new Dictionary<string, object> { { "ok", true }, { "job_id", id }, { "queue", _jobs.QueueLen } };
                } catch (Exception exc) when (exc is SpecException || exc is ArgumentException) {
                    // SpecException 说明哪个字段不合格；其余是请求体不是合法 JSON。
                    status = 400;
                    return Error(exc is SpecException ? exc.Message : "请求体不是合法 JSON：" + exc.Message);
                }
            }
            if (method == "GET" && path.StartsWith("/job/", StringComparison.Ordinal)) {
                var snapshot = _jobs.Get(path.Substring(5));
                if (snapshot != null) return snapshot;
                status = 404;
                return Error("任务不存在或已过期");
            }
            if (method == "GET" && path == "/health")
                return new Dictionary<string, object> { { "ok", true }, { "queue", _jobs.QueueLen } };
            status = 404;
            return Error("未知接口：" + method + " " + path);
        }

        private static Dictionary<string, object> Error(string message) {
            return new Dictionary<string, object> { { "ok", false }, { "error", message } };
        }

        // 逐字节读到空行为止，最多 64 KB。
        private static string ReadHead(Stream stream) {
            var buf = new MemoryStream();
            int b;
            while ((b = stream.ReadByte()) >= 0) {
                buf.WriteByte((byte)b);
                long n = buf.Length;
                // After each byte, the last four bytes are compared with CR LF CR LF; GetBuffer
                // reads the stream's array without copying it.
                if (n >= 4 && buf.GetBuffer()[n - 4] == '\r' && buf.GetBuffer()[n - 3] == '\n' && buf.GetBuffer()[n - 2] == '\r' && buf.GetBuffer()[n - 1] == '\n') break;
                if (n > 65536) throw new IOException("请求头过长");
            }
            return Encoding.UTF8.GetString(buf.ToArray()).TrimEnd();
        }

        private static string Reason(int status) {
            // Route only sets 200, 400 and 404, so every other status would be labelled Not Found.
            return status == 200 ? "OK" : status == 400 ? "Bad Request" : "Not Found";
        }
    }
}
