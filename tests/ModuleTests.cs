/*
 * Hosts the module the way the DCI host does and checks it from outside. Each Module copies the
 * shipped dds.json with its own server type, port and temporary document root, runs init(), runs
 * start() on its own thread, and in Dispose() calls stop() and waits for that thread. Tests then
 * talk to it through WebSocketSharp clients, WebClient or EntryPoint's own methods. Client queues
 * the messages it receives and signals its close, and WaitFor polls console output. Every Module
 * takes a fresh port from the shared static counter.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using Newtonsoft.Json.Linq;
using vs.com.dalbero.easbg.easbu.dci.ped.impl;
using vs.com.galretro.dds.util.websocket;
using vs.com.galretro.dds.util.websocket.util;
using WebSocketSharp;
using Xunit;

// DDSHelper keeps the configuration in a static field, so modules are built one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace vs.tests
{
    public class ModuleTests
    {
        /// <summary>
        /// Interlocked.Increment returns the new value, so the first Module gets port 4701 and each
        /// later one the next port.
        /// </summary>
        private static int s_iPort = 4700;

        /// <summary>
        /// Does the DCI host's part as the example does: the shipped dds.json with its own server
        /// type, port and document root, init(), start() on a thread of its own, stop() at the end.
        /// </summary>
        private class Module : IDisposable
        {
            public readonly EntryPoint EntryPoint;
            public readonly Thread StartThread;
            public readonly string Url;
            /// <summary>
            /// A new Guid per Module keeps document roots apart, and the rewritten dds.json is
            /// stored there too.
            /// </summary>
            public readonly string Root = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());

            public Module(string sServerType)
            {
                Directory.CreateDirectory(Root);
                int iPort = Interlocked.Increment(ref s_iPort);
                Url = (sServerType == "HTTP" ? "http" : "ws") + "://localhost:" + iPort;

                // Read relative to the working directory; only the three keys below are
                // overridden, and every other setting comes from the shipped file.
                JObject joConfig = JObject.Parse(File.ReadAllText("dds.json"));
                joConfig["ServerType"] = sServerType;
                joConfig["bind.list"] = Url;
                joConfig["HTTP.DocumentRootPath"] = Root;
                string sConfigFile = Path.Combine(Root, "dds.json");
                File.WriteAllText(sConfigFile, joConfig.ToString());

                // init() must run before start(), and start() gets a thread because it blocks
                // until stop().
                EntryPoint = new EntryPoint(new DCIJsonConfiguration(sConfigFile), new DCIConsoleLog());
                EntryPoint.init();
                StartThread = new Thread(() => EntryPoint.start());
                StartThread.Start();
            }

            public string WsUrl(string sPath)
            {
                return Url.Replace("http://", "ws://") + sPath;
            }

            public void Dispose()
            {
                EntryPoint.stop();
                // stop() has to make start() return within 10 s; the root is deleted only after
                // that.
                Assert.True(StartThread.Join(10000), "start() did not return after stop()");
                Directory.Delete(Root, true);
            }
        }

        private class Client : IDisposable
        {
            public readonly WebSocket Socket;
            public CloseEventArgs Closed;
            /// <summary>
            /// WebSocketSharp raises OnMessage on its own thread, so this queue hands messages to
            /// Next() on the test thread in arrival order.
            /// </summary>
            private readonly BlockingCollection<string> m_bcReceived = new BlockingCollection<string>();
            private readonly ManualResetEventSlim m_mreClosed = new ManualResetEventSlim();

            public Client(string sUrl)
            {
                Socket = new WebSocket(sUrl);
                Socket.OnMessage += (sender, e) => m_bcReceived.Add(e.Data);
                // Closed is assigned before the event is set, so a true WaitClosed() means Closed
                // can be read.
                Socket.OnClose += (sender, e) => { Closed = e; m_mreClosed.Set(); };
                Socket.Connect();
                // Connect() returns once the handshake ends, so the socket must already be open
                // here.
                Assert.Equal(WebSocketState.Open, Socket.ReadyState);
            }

            public string Next()
            {
                string sData;
                // Fails the test if nothing arrives within 10000 ms.
                Assert.True(m_bcReceived.TryTake(out sData, 10000), "no message within 10 s");
                return sData;
            }

            public bool WaitClosed()
            {
                // Returns false on timeout and leaves the assertion to the caller.
                return m_mreClosed.Wait(10000);
            }

            public void Dispose()
            {
                Socket.Close();
            }
        }

        private static bool WaitFor(Func<bool> fnCondition)
        {
            // Polls up to 200 times at 50 ms, about 10 s, then tests once more so the result
            // reflects the final state.
            for (int ii = 0; ii < 200 && !fnCondition(); ii++)
                Thread.Sleep(50);
            return fnCondition();
        }

        [Fact]
        public void WebSocketMode_ServesTheServiceList_AndStopClosesClientsAway()
        {
            Client client;
            // The client outlives the using block, so it can be checked after the module has
            // stopped.
            using (Module module = new Module("WEBSOCKET"))
            {
                client = new Client(module.WsUrl("/Laputa"));
                client.Socket.Send("BALUS");
                Assert.Equal("I've been balused already...", client.Next());
            }

            Assert.True(client.WaitClosed());
            // Stopping the module closes open sessions with code Away (1001).
            Assert.Equal((ushort)CloseStatusCode.Away, client.Closed.Code);
        }

        [Fact]
        public void HttpMode_ServesTheDocumentRoot_AndTheServices()
        {
            using (Module module = new Module("HTTP"))
            {
                // The files are written after start(), so the server finds them when each request
                // comes in.
                File.WriteAllText(Path.Combine(module.Root, "index.html"), "<p>hi</p>");
                File.WriteAllText(Path.Combine(module.Root, "app.js"), "var a = 1;");
                File.WriteAllBytes(Path.Combine(module.Root, "data.bin"), new byte[] { 0, 1, 255 });

                WebClient web = new WebClient();
                Assert.Equal("<p>hi</p>", web.DownloadString(module.Url + "/"));
                Assert.StartsWith("text/html", web.ResponseHeaders["Content-Type"]);
                // The query string plays no part in choosing the file.
                Assert.Equal("<p>hi</p>", web.DownloadString(module.Url + "/index.html?v=2"));
                Assert.Equal("var a = 1;", web.DownloadString(module.Url + "/app.js"));
                Assert.StartsWith("application/javascript", web.ResponseHeaders["Content-Type"]);
                Assert.Equal(new byte[] { 0, 1, 255 }, web.DownloadData(module.Url + "/data.bin"));
                // WebClient reports a 404 as a WebException that carries the response.
                WebException we = Assert.Throws<WebException>(() => web.DownloadData(module.Url + "/missing.txt"));
                Assert.Equal(HttpStatusCode.NotFound, ((HttpWebResponse)we.Response).StatusCode);

                using (Client client = new Client(module.WsUrl("/Laputa")))
                {
                    client.Socket.Send("BALUS");
                    Assert.Equal("I've been balused already...", client.Next());
                }

                // ReadFile accepts a path with or without a leading slash, returns null for a
                // missing file and throws ArgumentException for a path that climbs out of the
                // root.
                Assert.Equal(new byte[] { 0, 1, 255 }, module.EntryPoint.ReadFile("/data.bin"));
                Assert.Null(module.EntryPoint.ReadFile("missing.txt"));
                Assert.Throws<ArgumentException>(() => module.EntryPoint.ReadFile("../dds.json"));
            }
        }

        [Fact]
        public void ChatService_BroadcastsToEveryClient()
        {
            using (Module module = new Module("WEBSOCKET"))
            using (Client alice = new Client(module.WsUrl("/Chat")))
            using (Client bob = new Client(module.WsUrl("/Chat")))
            {
                // The server may add a session to the broadcast after its client sees it open: bob's
                // own message coming back shows that he is in.
                bob.Socket.Send("hi");
                // Waiting for bob's echo before alice sends prevents a race in which alice's
                // message goes out before bob is registered.
                Assert.Equal("hi", bob.Next());
                alice.Socket.Send("hello");
                Assert.Equal("hello", bob.Next());
            }
        }

        [Fact]
        public void EchoService_SendsTheNameOrACounterEachSecond()
        {
            using (Module module = new Module("WEBSOCKET"))
            {
                using (Client named = new Client(module.WsUrl("/Echo?name=bob")))
                {
                    named.Socket.Send("start");
                    // Two "bob" messages in a row show that the name is sent repeatedly, not once.
                    Assert.Equal("bob", named.Next());
                    Assert.Equal("bob", named.Next());
                }

                using (Client counted = new Client(module.WsUrl("/Echo")))
                {
                    counted.Socket.Send("start");
                    // Without a name the service sends a counter that starts at 0 and rises by one
                    // per message.
                    Assert.Equal("計數器: 0", counted.Next());
                    Assert.Equal("計數器: 1", counted.Next());
                }
            }
        }

        [Fact]
        public void LaputaService_AnswersThePassphraseAsTextOrBytes()
        {
            using (Module module = new Module("WEBSOCKET"))
            using (Client client = new Client(module.WsUrl("/Laputa")))
            {
                client.Socket.Send("BALUS");
                Assert.Equal("I've been balused already...", client.Next());
                // A binary frame holding the same UTF-8 bytes gets the same answer as the text
                // frame.
                client.Socket.Send(Encoding.UTF8.GetBytes("BALUS"));
                Assert.Equal("I've been balused already...", client.Next());
                // The passphrase match is case-sensitive, so lowercase gets the other reply.
                client.Socket.Send("balus");
                Assert.Equal("I'm not available now.", client.Next());
            }
        }

        [Fact]
        public void FactoryWarRoomService_PushesTheFilteredTags()
        {
            using (Module module = new Module("WEBSOCKET"))
            {
                using (Client client = new Client(module.WsUrl("/FactoryWarRoom")))
                {
                    client.Socket.Send("{\"event_object\":\"FA_Resource001\"}");
                    JArray jaFirst = JArray.Parse(client.Next());
                    // Only tags of the named event_object come back, in this order, and each push
                    // carries one value for all of them: 1001, then 1002.
                    Assert.Equal(new[] { "FA_Resource001.用電量", "FA_Resource001.用水量" },
                        jaFirst.Select(jt => (string)jt["tag"]));
                    Assert.All(jaFirst, jt => Assert.Equal(1001, (int)jt["value"]));
                    Assert.All(JArray.Parse(client.Next()), jt => Assert.Equal(1002, (int)jt["value"]));

                    // A later message changes the filter: the push after the one in flight follows it.
                    client.Socket.Send("{\"event_object\":\"DA-100\"}");
                    client.Next();
                    Assert.Equal(new[] { "DA-100.gap1", "DA-100.round1", "DA-100.mode" },
                        JArray.Parse(client.Next()).Select(jt => (string)jt["tag"]));
                }

                using (Client client = new Client(module.WsUrl("/FactoryWarRoom")))
                {
                    // The first push holds ERROR rows for MU-145, which the INFO filter drops.
                    client.Socket.Send("{\"event_object\":\"MU-145\",\"event_type\":\"2\"}");
                    JArray jaRows = JArray.Parse(client.Next());
                    // With event_type "2" only type-2 rows remain, three of them in this push.
                    Assert.Equal(3, jaRows.Count);
                    Assert.All(jaRows, jt => Assert.Equal(2, (int)jt["type"]));
                }
            }
        }

        [Fact]
        public void WebSocketTestClient_SendsAndPrintsTheAnswers()
        {
            TextWriter twConsole = Console.Out;
            StringWriter swOut = new StringWriter();
            // Counts occurrences by splitting, since n occurrences give n+1 pieces: "a x a" split
            // on "a" gives 3 pieces, so 2.
            Func<string, int> fnCount = s => swOut.ToString().Split(new[] { s }, StringSplitOptions.None).Length - 1;
            // Synchronized because WebSocket callbacks write to the console from other threads.
            Console.SetOut(TextWriter.Synchronized(swOut));
            try
            {
                using (Module module = new Module("WEBSOCKET"))
                {
                    EntryPoint ep = module.EntryPoint;
                    // Before any connect(), close() returns -1 and sendText() only prints a hint.
                    Assert.Equal(-1, ep.close());
                    ep.sendText("BALUS");
                    Assert.Contains("please do connect() before sendText()", swOut.ToString());

                    string sFile = Path.Combine(module.Root, "balus.txt");
                    File.WriteAllText(sFile, "BALUS");
                    Assert.Equal(0, ep.connect(module.WsUrl("/Laputa"), 0));
                    ep.sendText("BALUS");
                    Assert.True(WaitFor(() => fnCount("received response message => I've been balused already...") == 1));
                    // sendBinary takes its bytes as dash-separated hex; its reply brings the count
                    // to 2.
                    ep.sendBinary("42-41-4C-55-53");
                    Assert.True(WaitFor(() => fnCount("received response message => I've been balused already...") == 2));
                    ep.sendFile(sFile);
                    Assert.True(WaitFor(() => fnCount("received response message => I've been balused already...") == 3));

                    // A second argument of 1 makes sends go through SendAsync with a callback, as
                    // the printed line below shows; this connect() replaces the earlier connection
                    // without closing it first.
                    ep.connect(module.WsUrl("/Laputa"), 1);
                    ep.sendText("BALUS");
                    Assert.True(WaitFor(() => fnCount("SendAsync(callback): Ret = True") == 1));
                    Assert.Equal(0, ep.close());
                }
            }
            finally
            {
                // Restored even on failure, since the console is process-wide and other tests
                // write to it.
                Console.SetOut(twConsole);
            }
        }

        [Fact]
        public void ModuleLife_StartBlocksUntilStop_AndStopRunsOnce()
        {
            Module module = new Module("WEBSOCKET");
            // start() has not returned after 500 ms, so it is still blocking.
            Assert.False(module.StartThread.Join(500));
            module.Dispose();
            // A second stop() after Dispose() must complete without throwing.
            module.EntryPoint.stop();
        }

        [Fact]
        public void ServerType_ParsesIgnoringCase_AndFallsBackToWebSocket()
        {
            string sConfigFile = Path.GetTempFileName();
            // Each call rewrites the temp file and replaces DDSHelper's static configuration
            // before reading ConfigServerType.
            Func<string, DDSHelper.ServerType> fnParse = sServerType =>
            {
                File.WriteAllText(sConfigFile, new JObject(new JProperty("ServerType", sServerType)).ToString());
                DDSHelper.IDCIConfiguration = new DCIJsonConfiguration(sConfigFile);
                return DDSHelper.ConfigServerType;
            };

            // "http" in lowercase still parses to HTTP, "1" gives HTTP as well, and an unknown
            // value such as "tcp" falls back to WEBSOCKET.
            Assert.Equal(DDSHelper.ServerType.HTTP, fnParse("http"));
            Assert.Equal(DDSHelper.ServerType.HTTP, fnParse("1"));
            Assert.Equal(DDSHelper.ServerType.WEBSOCKET, fnParse("tcp"));
            File.Delete(sConfigFile);
        }
    }
}
