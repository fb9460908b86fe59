/*
 * Runs AiChatSession end to end against an HTTP gateway on loopback. The test writes bridge.conf
 * into a temporary data folder, pointing both the primary and the fallback URL at the gateway. It
 * collects pushed (type, payload) events in a blocking queue and reads them with Until. It checks
 * four things: a completed turn is sent as history with the next request and kept in the history
 * file; a 429 quota refusal is pushed once, with no fallback request, and is not kept; the refusal
 * is logged; and Reset clears the kept history.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using SelneZo;
using Xunit;

namespace Dratetra.Tests.SelneZoUi
{
    [Collection("SelneZoUi")]
    public sealed class AiChatSessionTests
    {
        /// <summary>Gateway on 127.0.0.1: SSE chat answers until the limit, then 429 quota_exhausted.</summary>
        private sealed class Gateway : IDisposable
        {
            private readonly HttpListener _listener = new HttpListener();
            public readonly ConcurrentQueue<string> Requests = new ConcurrentQueue<string>();
            /// <summary>
            /// Used counts the answered chats. Once Used reaches Limit, every request gets 429, so
            /// with Limit 2 the third chat is refused.
            /// </summary>
            public int Used, Limit = 2;

            public Gateway()
            {
                Url = "http://127.0.0.1:" + Dratetra.Tests.Core.LoopbackServer.FreePort();
                _listener.Prefixes.Add(Url + "/");
                _listener.Start();
                // A background thread, so a GetContext that never returns does not keep the test
                // process alive.
                new Thread(Serve) { IsBackground = true }.Start();
            }

            public string Url { get; }

            private void Serve()
            {
                while (_listener.IsListening)
                {
                    HttpListenerContext ctx;
                    // Closing the listener in Dispose makes GetContext throw, which ends the loop.
                    try { ctx = _listener.GetContext(); } catch { return; }
                    string body = new StreamReader(ctx.Request.InputStream, Encoding.UTF8).ReadToEnd();
                    string path = ctx.Request.Url.AbsolutePath;
                    // Each request is logged as path, X-Install-Id header and body, so the test
                    // can see which URL was hit and what history was sent.
                    Requests.Enqueue(path + " " + ctx.Request.Headers["X-Install-Id"] + " " + body);
                    string reply;
                    if (Used >= Limit)
                    {
                        ctx.Response.StatusCode = 429;
                        reply = "{\"error\":{\"type\":\"quota_exhausted\",\"used\":" + Used + ",\"limit\":" + Limit + "}}";
                    }
                    else
                    {
                        Used++;
                        ctx.Response.ContentType = "text/event-stream";
                        // An event stream of a role-only delta, two content deltas and the [DONE]
                        // marker. The second content delta carries the running count, so the first
                        // turn's text is 答：第1次.
                        reply = "data: {\"choices\":[{\"delta\":{\"role\":\"assistant\"}}]}\n\n"
                              + "data: {\"choices\":[{\"delta\":{\"content\":\"答：\"}}]}\n\n"
                              + "data: {\"choices\":[{\"delta\":{\"content\":\"第" + Used + "次\"}}]}\n\n"
                              + "data: [DONE]\n\n";
                    }
                    byte[] bytes = Encoding.UTF8.GetBytes(reply);
                    ctx.Response.OutputStream.Write(bytes, 0, bytes.Length);
                    // Closing the response ends the stream for the client.
                    ctx.Response.Close();
                }
            }

            public void Dispose() => _listener.Close();
        }

        /// <summary>
        /// Takes pushes until one of type last arrives and returns all of them, the last included.
        /// Each wait lasts up to 20 seconds, and an error push before the expected type fails the
        /// test.
        /// </summary>
        private static List<(string type, string payload)> Until(BlockingCollection<(string, string)> pushes, string last)
        {
            var got = new List<(string, string)>();
            while (true)
            {
                Assert.True(pushes.TryTake(out var p, TimeSpan.FromSeconds(20)), "no push " + last);
                got.Add(p);
                if (p.Item1 == last) return got;
                Assert.NotEqual("error", p.Item1);
            }
        }

        [Fact]
        public void Chat_KeepsHistoryAcrossTurns_AndAQuotaRefusalIsNotRetriedOrKept()
        {
            using (var home = new TempHome())
            using (var gw = new Gateway())
            {
                File.WriteAllText(home.DataFile("bridge.conf"), "{\"url\":\"" + gw.Url + "/v1/chat/completions\",\"url_fallback\":\""
                    + gw.Url + "/fallback/v1/chat/completions\",\"model\":\"m\",\"token\":\"tk\"}");
                var pushes = new BlockingCollection<(string, string)>();
                // The history file name is given here, so the test can read that file under the
                // temporary data folder.
                var chat = new AiChatSession((t, p) => pushes.Add((t, p)), "ai-history-test.json");

                chat.Chat("第一问", "user", "c1");
                var first = Until(pushes, "done");
                // Only the two content chunks become delta pushes; the role-only chunk gives none.
                Assert.Equal(new[] { "start", "delta", "delta", "done" }, first.Select(p => p.type));
                // The done payload carries the whole answer, joined from both deltas.
                Assert.Contains("\"text\":\"答：第1次\"", first.Last().payload);

                chat.Chat("第二问", "user", "c1");
                Until(pushes, "done");
                // The second request carries the first turn as history.
                Assert.Contains("答：第1次", gw.Requests.Last());
                string history = File.ReadAllText(home.DataFile("ai-history-test.json"));
                Assert.Contains("第二问", history);

                // Request count before the refused turn, so the test can see whether a retry
                // happened.
                int before = gw.Requests.Count;
                chat.Chat("第三问", "user", "c1");
                // The gateway's used count of 2 is passed through in the quota_exhausted payload.
                Assert.Contains("\"used\":2", Until(pushes, "quota_exhausted").Last().payload);
                // One refused request, no retry on the fallback, and the refused turn is not kept.
                Assert.Equal(before + 1, gw.Requests.Count);
                Assert.DoesNotContain(gw.Requests, r => r.StartsWith("/fallback"));
                Assert.DoesNotContain("第三问", File.ReadAllText(home.DataFile("ai-history-test.json")));
                // Single fails unless there is exactly one ai-chat-*.jsonl log under
                // DratetraOffice/logs.
                string l0 = File.ReadAllText(Directory.GetFiles(Path.Combine(home.Root, "DratetraOffice", "logs"), "ai-chat-*.jsonl").Single());
                Assert.Contains("\"status\":\"quota_exhausted\"", l0);

                // Reset starts a new conversation and clears the kept history.
                chat.Reset();
                // Take waits for the next push, which must be reset.
                Assert.Equal("reset", pushes.Take().Item1);
                Assert.DoesNotContain("第二问", File.ReadAllText(home.DataFile("ai-history-test.json")));
            }
        }
    }
}
