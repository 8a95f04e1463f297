/*
 * Tests for the messaging library, all run on loopback addresses or inside the process. The first
 * group checks in-process publish/subscribe: private channels, topics, batching, throttling and
 * delivery on a Windows Forms thread. The second group checks TCP and UDP request and response,
 * mostly against EchoHandler, and also metadata wire format, cloning, pooled arrays, timeouts,
 * closing, malformed frames and service discovery. Callbacks fill shared lists under a lock. The
 * test thread polls those lists with WaitFor instead of asserting straight after a publish or
 * send.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using DraleLio.Utils.InProcPubSub;
using DraleLio.Utils.Networking;
using DraleLio.Utils.Networking.MessageBodyTypes;
using Xunit;

namespace DraleLio.Tests
{
    /// <summary>
    /// In-process publish/subscribe, TCP and UDP request/response and service discovery, each
    /// with both ends on 127.0.0.1 (or in-process) on free ports.
    /// </summary>
    public class MessagingTests
    {
        /// <summary>
        /// Test body that reports type code 77 and carries one text; EchoHandler and the UDP tests
        /// read and answer it.
        /// </summary>
        public class Ping : MessageBody
        {
            public override short GetBodyType() => 77;
            public string Text { get; set; }
        }

        /// <summary>Answers every request on the same topic with "re:" before each text, keeping its metadata.</summary>
        private class EchoHandler : IMessageHandler
        {
            /// <summary>
            /// Replies with message type 2 on the request's topic and sends the request's own
            /// metadata object back, with the added REPLY entry. The tests add the key as "ask" and
            /// this reads "ASK", and the asserted "re:hello" shows the lookup still finds it.
            /// </summary>
            public void OnNewMessage(IMessageClient sender, IMessage request)
            {
                // The cast throws for any non-TCP sender, so this handler only serves
                // TcpMessageServer tests.
                var tcp = (TcpMessageClient)sender;
                // Each string body is answered with its own instance, so n replies go back for n
                // bodies.
                var n = request.NumBodyInstances();
                // With no ASK entry the null value concatenates as empty, giving just "re:".
                request.Metadata.AddOrUpdateMetadataEntry("REPLY", "re:" + request.Metadata.GetMetadataEntry("ASK")?.ValueAsString);
                // Strings get "re:" per instance and TelneTec bodies are sent back unchanged.
                // Anything else is read as a Ping, except on topic SILENT, which gets no reply at
                // all so that Tcp_NobodyAnswers_TimesOut can time out.
                if (request.BodyType == (short)BodyType.StringUtf8)
                    tcp.SendMessageAsync(request.Topic, 2, Enumerable.Range(0, n).Select(i => new StringUtf8Body { Value = "re:" + request.GetBody<StringUtf8Body>(i).Value }).ToArray(), request.Metadata);
                else if (request.BodyType == (short)BodyType.TelneTec)
                    tcp.SendMessageAsync(request.Topic, 2, request.GetBody<TelneTecBody>(), request.Metadata);
                else if (request.Topic != "SILENT")
                    tcp.SendMessageAsync(request.Topic, 2, new Ping { Text = "re:" + request.GetBody<Ping>()?.Text }, request.Metadata);
            }

            /// <summary>
            /// Errors are ignored, so a failing handler shows up in a test only as a missing reply.
            /// </summary>
            public void OnException(IMessageClient sender, Exception e) { }
        }

        /// <summary>
        /// Binds UDP to port 0 so the OS picks an unused port, reads it back, then disposes the
        /// socket so a server can bind it.
        /// </summary>
        private static int FreeUdpPort()
        {
            using (var udp = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0)))
                return ((IPEndPoint)udp.Client.LocalEndPoint).Port;
        }

        private static SocketServerConfig Loopback(int port) => new SocketServerConfig { SocketPort = port, LocalIpAddress = "127.0.0.1" };

        /// <summary>
        /// Polls every 10 ms until the condition holds or the timeout passes. The last Assert
        /// re-checks it, so a condition met right at the deadline still passes and a timeout fails
        /// the test instead of throwing.
        /// </summary>
        private static void WaitFor(Func<bool> done, int timeoutMillis = 3000)
        {
            var sw = Stopwatch.StartNew();
            while (!done() && sw.ElapsedMilliseconds < timeoutMillis)
                Thread.Sleep(10);
            Assert.True(done());
        }

        /// <summary>
        /// Seeded with the length, so a given length yields the same text every run. Uniformly
        /// random picks from 62 symbols carry about 5.95 bits each, so gzip can't shrink the text
        /// much below three quarters of its size.
        /// </summary>
        private static string Incompressible(int length)
        {
            var rnd = new Random(length);
            const string chars = "abcdefghijklmnopqrstuvwxyzABCDEFGHIJKLMNOPQRSTUVWXYZ0123456789";
            return new string(Enumerable.Range(0, length).Select(_ => chars[rnd.Next(chars.Length)]).ToArray());
        }

        [Fact]
        public void InProc_DownloadProgress_ReachesFormOnPrivateChannelOnly()
        {
            // Made as UpdateDownloader (publisher) and TelneTecUpdaterForm (subscriber) make them
            var received = new List<double>();
            // The subscriber keeps only the fraction (Item2) and listens on the
            // "update_downloader" private channel.
            var form = InProcClient<Tuple<string, double>>.CreateClient(t => { lock (received) received.Add(t.Item2); }, "update_downloader");
            form.SubscribeToAll();
            var downloader = InProcClient<Tuple<string, double>>.CreatePubOnlyClient("update_downloader");
            try
            {
                // Published on the default channel; the exact equality below fails if this 9.0
                // leaks into the form's channel.
                InProcClient<Tuple<string, double>>.CreatePubOnlyClient().Publish(Tuple.Create("other", 9.0));
                foreach (var fraction in new[] { 0, 0.5, 1 })
                    downloader.Publish(Tuple.Create("api/v1/app", fraction));

                // Waits for the three fractions; the exact equality that follows also rejects any
                // extra message that arrived by then.
                WaitFor(() => received.Count >= 3);
                Assert.Equal(new[] { 0, 0.5, 1 }, received);
                // The publisher remembers what it last published, here the fraction 1.
                Assert.Equal(1, downloader.GetLastMessage().Item2);
            }
            finally
            {
                form.Close();
            }
        }

        [Fact]
        public void InProc_TopicsStayOnTheClientsChannel()
        {
            var received = new List<string>();
            var desk = InProcClient<string>.CreateClient(m => { lock (received) received.Add(m); }, "desk-8");
            desk.SubscribeToTopic("RED");
            try
            {
                // Same topic on the default channel, which the desk-8 subscriber must not see.
                InProcClient<string>.CreatePubOnlyClient().Publish("RED", "default");
                InProcClient<string>.CreatePubOnlyClient("desk-8").Publish("RED", "desk");

                WaitFor(() => received.Contains("desk"));
                Assert.Equal(new[] { "desk" }, received);
            }
            finally
            {
                desk.Close();
            }
        }

        [Fact]
        public void InProc_TopicBatchAndThrottledClients_GetTheirShare()
        {
            var all = new List<string>();
            var topicA = new List<string>();
            var batches = new List<string[]>();
            var throttled = new List<string>();
            // In order: receives everything, receives topic A only, batches everything with 200 as
            // its window argument, and throttles everything with 200.
            var clients = new[]
            {
                InProcClient<KeyValuePair<int, string>>.CreateClient(m => { lock (all) all.Add(m.Value); }),
                InProcClient<KeyValuePair<int, string>>.CreateClient(m => { lock (topicA) topicA.Add(m.Value); }),
                InProcClient<KeyValuePair<int, string>>.CreateBatchClient(ms => { lock (batches) batches.Add(ms.Select(m => m.Value).ToArray()); }, 200),
                InProcClient<KeyValuePair<int, string>>.CreateClient(m => { lock (throttled) throttled.Add(m.Value); }, 200)
            };
            clients[0].SubscribeToAll();
            clients[1].SubscribeToTopic("A");
            clients[2].SubscribeToAll();
            clients[3].SubscribeToAll();
            var pub = InProcClient<KeyValuePair<int, string>>.CreatePubOnlyClient();
            try
            {
                // A null topic publishes without a topic, and only the subscribe-to-all clients
                // should get it.
                foreach (var (topic, text) in new[] { ("A", "a1"), ("B", "b1"), ("A", "a2"), (null, "plain") })
                    pub.Publish(topic, new KeyValuePair<int, string>(0, text));

                // Waits until all four messages reached both the plain and the batch client, and
                // the throttled client has seen the last one.
                WaitFor(() => all.Count == 4 && batches.Sum(b => b.Length) == 4 && throttled.Contains("plain"));
                Assert.Equal(new[] { "a1", "b1", "a2", "plain" }, all);
                Assert.Equal(new[] { "a1", "a2" }, topicA);
                // Batches and the throttle window may split at any point; the throttled client
                // gets the newest message, never all of them
                Assert.Equal(new[] { "a1", "b1", "a2", "plain" }, batches.SelectMany(b => b));
                Assert.Equal("plain", throttled.Last());
                Assert.True(throttled.Count < 4);
                // Without a topic the last message overall is returned; with "A" the last one
                // published on that topic.
                Assert.Equal("plain", pub.GetLastMessage().Value);
                Assert.Equal("a2", pub.GetLastMessage("A").Value);
            }
            finally
            {
                foreach (var client in clients)
                    client.Close();
            }
        }

        [Fact]
        public void InProc_UiClients_DeliverOnTheControlsThread()
        {
            System.Windows.Forms.Form form = null;
            var shown = new ManualResetEventSlim();
            // Runs a real form's message loop on a background STA thread; the Shown event signals
            // that the form exists and its loop is running.
            var ui = new Thread(() =>
            {
                form = new System.Windows.Forms.Form();
                form.Shown += (s, e) => shown.Set();
                System.Windows.Forms.Application.Run(form);
            }) { IsBackground = true };
            ui.SetApartmentState(ApartmentState.STA);
            ui.Start();
            Assert.True(shown.Wait(30000));
            var single = new List<string>();
            var batched = new List<string>();
            // Each callback appends " off the UI thread" when it runs elsewhere, so the equality
            // assertions below also check the thread. The batch client subscribes to topic T only.
            var clients = new[]
            {
                InProcClient<string>.CreateUiClient(form, m => { lock (single) single.Add(m + (Thread.CurrentThread == ui ? "" : " off the UI thread")); }, privateChannelName: "ui-desk"),
                InProcClient<string>.CreateUiBatchClient(form, ms => { lock (batched) batched.AddRange(ms.Select(m => m + (Thread.CurrentThread == ui ? "" : " off the UI thread"))); }, privateChannelName: "ui-desk")
            };
            clients[0].SubscribeToAll();
            clients[1].SubscribeToTopic("T");
            try
            {
                var pub = InProcClient<string>.CreatePubOnlyClient("ui-desk");
                pub.Publish("plain");
                pub.Publish("T", "topic");

                WaitFor(() => single.Count == 2 && batched.Count == 1);
                Assert.Equal(new[] { "plain", "topic" }, single);
                Assert.Equal(new[] { "topic" }, batched);
            }
            finally
            {
                foreach (var client in clients)
                    client.Close();
                // Closes the form on its own thread, which ends Application.Run there.
                form.Invoke(new Action(form.Close));
            }
        }

        [Fact]
        public void Tcp_HandlerAnswersRequest_WithMetadataBothWays()
        {
            var port = UpdaterInstall.FreePort();
            using (var server = new TcpMessageServer(Loopback(port)))
            using (var client = new TcpMessageClient("127.0.0.1", port))
            {
                // The handler must be set before the request goes out, or nothing would answer it.
                server.Start(new EchoHandler());
                var metadata = new MetadataCollection();
                metadata.AddMetadataValue("ask", "hello");

                // Blocks on the async reply with a 5000 ms timeout.
                var reply = client.GetResponseAsync("REQ/A", 1, new Ping { Text = "hi" }, metadata, 5000).Result;

                Assert.Equal("REQ/A", reply.Topic);
                Assert.Equal(2, reply.MessageType);
                Assert.Equal("re:hi", reply.GetBody<Ping>().Text);
                Assert.Equal("re:hello", reply.Metadata.GetMetadataEntry("REPLY").ValueAsString);
                // The request-matching entry used internally must not show up in the metadata the
                // caller gets back.
                Assert.Null(reply.Metadata.GetMetadataEntry("DRALELIO::SYNC_REQUEST_ID"));
            }
        }

        [Theory]
        [InlineData("gzip")]
        [InlineData("encrypted")]
        [InlineData("large metadata")]
        [InlineData("strings")]
        [InlineData("telnetec")]
        public void Tcp_GetResponseSync_BodiesRoundTrip(string kind)
        {
            var port = UpdaterInstall.FreePort();
            using (var server = new TcpMessageServer(Loopback(port)))
            using (var client = new TcpMessageClient("127.0.0.1", port))
            {
                server.Start(new EchoHandler());
                var metadata = new MetadataCollection();
                // Setting this key asks for an encrypted body, per the assertion's comment further
                // down.
                if (kind == "encrypted")
                    metadata.AddMetadataValue("DRALELIO.ENCRYPT_REPORT", true);
                // Adds eight random values of 100 to 107 characters, 828 characters in all, so the
                // metadata itself is large and hard to compress.
                if (kind == "large metadata")
                    for (var i = 0; i < 8; i++)
                        metadata.AddMetadataValue("K" + i, Incompressible(100 + i));

                if (kind == "strings")
                {
                    // Three bodies in one message: a short one, one with a two-byte UTF-8
                    // character, and one of 3000 characters. Each must come back as its own
                    // instance, in order.
                    var reply = client.GetResponseSync("REQ/S", 1, new[] { new StringUtf8Body { Value = "one" }, new StringUtf8Body { Value = "twø" }, new StringUtf8Body { Value = new string('x', 3000) } }, metadata, 5000);
                    Assert.Equal(new[] { "re:one", "re:twø", "re:" + new string('x', 3000) }, Enumerable.Range(0, reply.NumBodyInstances()).Select(i => reply.GetBody<StringUtf8Body>(i).Value));
                }
                else if (kind == "telnetec")
                {
                    // One page of two rows that mixes strings, doubles, a bool and a null cell,
                    // plus an HTML rendering; EchoHandler returns it unchanged.
                    var body = new TelneTecBody { Data = new[] { new[] { new object[] { "a", 1.5, true }, new object[] { null, "x", 3.0 } } }, DataAsHtml = new[] { "<b>h</b>" } };
                    var reply = client.GetResponseSync("REQ/T", 1, body, metadata, 5000).GetBody<TelneTecBody>();
                    Assert.Equal(body.Data, reply.Data);
                    Assert.Equal(body.DataAsHtml, reply.DataAsHtml);
                }
                else
                {
                    // The gzip case sends 5000 random characters; the encrypted and large-metadata
                    // cases send a short text.
                    var text = kind == "gzip" ? Incompressible(5000) : "secret";
                    var reply = client.GetResponseSync("REQ/P", 1, new Ping { Text = text }, metadata, 5000);
                    Assert.Equal("re:" + text, reply.GetBody<Ping>().Text);
                    // The sender drops the key once it encrypted; the receiver marks a body it decrypted with ""
                    Assert.Equal(kind == "encrypted" ? "" : null, reply.Metadata.GetMetadataEntry("DRALELIO.ENCRYPT_REPORT")?.ValueAsString);
                }
            }
        }

        [Fact]
        public void TelneTecBody_NullFirstPage_KeepsThePageIndexes()
        {
            // Page 0 is null and page 1 has one row; the round trip must keep the row on page 1.
            var body = new TelneTecBody { Data = new[] { null, new[] { new object[] { "a", 1.5 } } } };
            // Serialises to message properties and rebuilds a message from them, with no network
            // involved.
            var properties = ((Message)Message.CreateMessage("T", 1, body)).ToMessageProperties(false);

            Assert.Equal(body.Data, Message.CreateMessage(properties).GetBody<TelneTecBody>().Data);
        }

        [Fact]
        public void Message_BodySize_CountsANullBodyAsZero()
        {
            Assert.Equal(0, ((Message)Message.CreateMessage("T", 1, new[] { new Ping { Text = "a" }, null })).BodySize);
        }

        [Fact]
        public void Metadata_CloneWithSyncId_PutsTheIdOnTheWire()
        {
            // With CopyWireDataWhenCloning set, the clone's wire format is what the assertion
            // reads.
            var metadata = new MetadataCollection { CopyWireDataWhenCloning = true };
            metadata.AddMetadataValue("ask", "hello");
            Assert.DoesNotContain("SYNC_REQUEST_ID", metadata.WireFormat.AsString);

            // The wire format holds each entry as a quoted JSON-style array pair, and
            // Clone("ID-1") adds the sync id pair.
            Assert.Contains("\"DRALELIO::SYNC_REQUEST_ID\",\"ID-1\"", metadata.Clone("ID-1").WireFormat.AsString);
        }

        [Fact]
        public void Metadata_EntryWithoutType_ReadsItsQuotedValue()
        {
            var metadata = new MetadataCollection();
            // The array holds only key and value, with no type element.
            metadata.SetEntriesFromArraysString(System.Text.Encoding.UTF8.GetBytes("[[\"K\",\"v\"]]"));

            Assert.Equal("v", metadata.GetMetadataEntry("K").ValueAsString);
            Assert.Equal(MetadataValueType.Unknown, metadata.GetMetadataEntry("K").ValueType);
        }

        [Fact]
        public void Tcp_CloneWithUpperCaseTopic_ArrivesWhole()
        {
            var port = UpdaterInstall.FreePort();
            using (var server = new TcpMessageServer(Loopback(port)))
            using (var client = new TcpMessageClient("127.0.0.1", port))
            {
                server.Start(new EchoHandler());
                // "ɐ" takes 2 bytes in UTF-8, its upper case "Ɐ" 3
                var request = ((Message)Message.CreateMessage("ɐ/q", 1, new Ping { Text = "hi" })).Clone(1, topicToUpper: true);

                var reply = client.GetResponseSync(request, 3000);

                Assert.Equal("Ɐ/Q", reply.Topic);
                Assert.Equal("re:hi", reply.GetBody<Ping>().Text);
            }
        }

        [Fact]
        public void Tcp_CloneOfPooledMessage_KeepsItsBodyAfterTheOriginalIsReleased()
        {
            var port = UpdaterInstall.FreePort();
            IMessage original = null, clone = null;
            using (var server = new TcpMessageServer(Loopback(port)))
            using (var client = new TcpMessageClient("127.0.0.1", port))
            {
                // Type 170 bodies of at least 1001 bytes are received into pooled arrays
                server.SetPoolArrayThresh(1001);
                // The clone is taken before original is assigned, so once WaitFor sees original
                // the clone is already set.
                server.Start((c, m) => { clone = ((Message)m).Clone(); original = m; }, (c, e) => { });
                var text = Incompressible(1500);
                // Connects explicitly before the send; the send is then awaited so the message is
                // on its way before polling.
                client.ConnectAsync().Wait();
                // Type 170 with 1500 characters meets the 1001-byte threshold set above, so the
                // server receives it into a pooled array.
                client.SendMessageAsync("POOL", 170, new Ping { Text = text }).Wait();
                WaitFor(() => original != null);

                // Releases the original, which gives its array back to the pool per the comment
                // below.
                original.RegisterRefRelease();
                // The next rent (here of the gzipped body's size class) overwrites the array
                // the original gave back
                Array.Clear(Message.ArrayPool.Rent(2000), 0, 2000);

                // The text survives only if the clone holds its own copy of the body bytes rather
                // than the pooled array.
                Assert.Equal(text, clone.GetBody<Ping>().Text);
            }
        }

        [Fact]
        public void Tcp_NobodyAnswers_TimesOut()
        {
            var port = UpdaterInstall.FreePort();
            using (var server = new TcpMessageServer(Loopback(port)))
            using (var client = new TcpMessageClient("127.0.0.1", port))
            {
                server.Start(new EchoHandler());
                var sw = Stopwatch.StartNew();
                // A SILENT request gets no reply, so the 300 ms timeout must end in a
                // TimeoutException.
                Assert.Throws<TimeoutException>(() => client.GetResponseSync("SILENT", 1, new Ping(), null, 300));
                // The lower bound of 250 ms shows the call waited close to its timeout instead of
                // failing at once.
                Assert.InRange(sw.ElapsedMilliseconds, 250, 3000);
                // A timed-out request leaves the connection open.
                Assert.False(client.IsClosed());
            }
        }

        [Fact]
        public void Tcp_SendWaitingLongerThanItsTimeout_ThrowsAndClientStaysOpen()
        {
            // A peer that never reads, so a large send stays in its write and keeps the send lock
            var peer = new TcpListener(IPAddress.Loopback, 0);
            // The listener never accepts or reads, and the small buffer fills quickly, so an
            // 8,000,000-character send can't finish.
            peer.Server.ReceiveBufferSize = 4096;
            peer.Start();
            try
            {
                using (var client = new TcpMessageClient("127.0.0.1", ((IPEndPoint)peer.LocalEndpoint).Port))
                {
                    client.ConnectAsync().Wait();
                    var large = client.SendMessageAsync("LARGE", 1, new Ping { Text = Incompressible(8000000) });
                    Assert.False(large.IsCompleted);

                    // The second send waits for the lock the large one holds; after 300 ms it
                    // throws instead of waiting forever.
                    Assert.Throws<TimeoutException>(() => client.SendMessageAsync("SMALL", 1, new Ping(), null, 300).GetAwaiter().GetResult());
                    Assert.False(client.IsClosed());
                }
            }
            finally
            {
                peer.Stop();
            }
        }

        [Fact]
        public void Tcp_UnsolicitedMessage_ReachesClientCallback()
        {
            var port = UpdaterInstall.FreePort();
            IMessageClient serverSide = null;
            var pushed = new List<string>();
            using (var server = new TcpMessageServer(Loopback(port)))
            using (var client = new TcpMessageClient("127.0.0.1", port, (c, m) => { lock (pushed) pushed.Add(m.Topic + ":" + m.GetBody<Ping>().Text); }))
            {
                // The server handler keeps the server-side client of whoever sends first, so it
                // can push to that client later.
                server.Start((c, m) => serverSide = c, (c, e) => { });
                client.ConnectAsync().Wait();
                // A message with no body, sent only so the server learns of the connection.
                client.SendMessageAsync("HELLO", 1).Wait();
                WaitFor(() => serverSide != null);

                // Unsolicited type 5 message; the client has no request pending, so only its
                // constructor callback can receive it.
                serverSide.SendMessageAsync("PUSH", 5, new Ping { Text = "news" }).Wait();

                WaitFor(() => pushed.Count == 1);
                Assert.Equal("PUSH:news", pushed[0]);
            }
        }

        [Fact]
        public void Tcp_QueuedClient_ClosesAfterTenBodyErrorsInARow()
        {
            var port = UpdaterInstall.FreePort();
            IMessageClient serverSide = null;
            var errors = 0;
            using (var server = new TcpMessageServer(Loopback(port)))
            using (var client = new TcpMessageClient("127.0.0.1", port, (c, m) => m.GetBody<TelneTecBody>(), (c, e) => Interlocked.Increment(ref errors), queueMillis: 20))
            {
                server.Start((c, m) => serverSide = c, (c, e) => { });
                client.ConnectAsync().Wait();
                client.SendMessageAsync("HELLO", 1).Wait();
                WaitFor(() => serverSide != null);

                // A text whose Data array is cut short is no TelneTecBody, so each callback fails to read its body
                for (var i = 0; i < 10; i++)
                    serverSide.SendMessageAsync("TEXT", 5, new StringUtf8Body { Value = "{\"Data\":[[[1,2" }).Wait();

                WaitFor(() => client.IsClosed());
                Assert.Equal(10, errors);
            }
        }

        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public void Tcp_ClosedConnection_ClosesClientAndSendThrows(bool serverClosedBeforeConnect)
        {
            var port = UpdaterInstall.FreePort();
            IMessageClient serverSide = null;
            Exception reported = null;
            using (var server = new TcpMessageServer(Loopback(port)))
            using (var client = new TcpMessageClient("127.0.0.1", port, null, (c, e) => reported = e))
            {
                server.Start((c, m) => serverSide = c, (c, e) => { });
                if (serverClosedBeforeConnect)
                {
                    // A closed server's port refuses the connection
                    server.Close();
                    // Gives the closed server time to release the port before the connect attempt.
                    Thread.Sleep(200);
                    client.ConnectAsync().Wait();
                }
                else
                {
                    // The server side drops an open connection
                    client.ConnectAsync().Wait();
                    client.SendMessageAsync("HELLO", 1).Wait();
                    WaitFor(() => serverSide != null);
                    ((TcpMessageClient)serverSide).Close();
                }

                // Both a closed client and a reported exception are required, whichever side ended
                // the connection.
                WaitFor(() => client.IsClosed() && reported != null);
                var e = Assert.ThrowsAny<Exception>(() => client.SendMessageAsync("AGAIN", 1).Wait());
                // Wait() may wrap the error, so the message is read from the inner exception when
                // there is one.
                Assert.Contains("already closed", (e.InnerException ?? e).Message);
            }
        }

        [Fact]
        public void Tcp_ClosedServer_FreesPlainAndSecurePorts()
        {
            var port = UpdaterInstall.FreePort();
            var securePort = UpdaterInstall.FreePort();
            var server = new TcpMessageServer(new SocketServerConfig { SocketPort = port, SecureSocketPort = securePort, LocalIpAddress = "127.0.0.1" });
            // Starts both the plain and the secure listener, so Close must release two ports.
            server.Start((c, m) => { }, (c, e) => { }, name => null);

            server.Close();
            Thread.Sleep(300);

            // A connection refused on a released port makes the TcpClient constructor throw a
            // SocketException.
            foreach (var closedPort in new[] { port, securePort })
                Assert.Throws<SocketException>(() => new TcpClient("127.0.0.1", closedPort).Close());
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void BadHeaderKey_ReachesServerExceptionCallback(bool udp)
        {
            // A 40-byte frame: four leading bytes, the ten ASCII bytes of "#NotDrale!" and 26 zero
            // bytes.
            var bytes = new byte[] { 0, 1, 0, 40 }.Concat(System.Text.Encoding.UTF8.GetBytes("#NotDrale!")).Concat(new byte[26]).ToArray();
            var port = udp ? FreeUdpPort() : UpdaterInstall.FreePort();
            Exception reported = null;
            var tcpServer = udp ? null : new TcpMessageServer(Loopback(port));
            var udpServer = udp ? new UdpMessageServer(Loopback(port)) : null;
            try
            {
                // Only one of the two servers exists in each case, so one of these two lines does
                // nothing.
                tcpServer?.Start((c, m) => { }, (c, e) => reported = e);
                udpServer?.Start((c, m) => { }, (c, e) => reported = e);
                if (udp)
                    using (var raw = new UdpClient())
                        raw.Send(bytes, bytes.Length, "127.0.0.1", port);
                else
                    using (var raw = new TcpClient("127.0.0.1", port))
                    {
                        raw.GetStream().Write(bytes, 0, bytes.Length);
                        // The server drops the connection
                        raw.ReceiveTimeout = 3000;
                        Assert.Equal(0, raw.GetStream().Read(new byte[1], 0, 1));
                    }

                WaitFor(() => reported != null);
                // The server must report the bad header key through its exception callback.
                Assert.Contains("header key", reported.ToString());
            }
            finally
            {
                tcpServer?.Close();
                udpServer?.Close();
            }
        }

        [Theory]
        [InlineData(2)]
        [InlineData(75000)]
        public void Udp_RequestAndAnswerInDatagrams(int textLength)
        {
            var port = FreeUdpPort();
            var server = new UdpMessageServer(Loopback(port));
            try
            {
                // Answers with the text's length, not the text, so even the 75000 case gets a
                // small reply.
                server.Start((c, m) => c.SendMessageAsync(m.Topic, 2, new Ping { Text = "re:" + m.GetBody<Ping>().Text.Length }, m.Metadata), (c, e) => { });
                var metadata = new MetadataCollection();
                metadata.AddMetadataValue("ask", "u");

                using (var client = new UdpMessageClient("127.0.0.1", port))
                {
                    // 75000 characters exceed the 65,507-byte payload one IPv4 UDP datagram can
                    // hold before any compression.
                    var reply = client.GetResponseSync("UREQ", 1, new Ping { Text = Incompressible(textLength) }, metadata, 3000);

                    Assert.Equal("re:" + textLength, reply.GetBody<Ping>().Text);
                    // The reply carries the request's metadata back unchanged.
                    Assert.Equal("u", reply.Metadata.GetMetadataEntry("ASK").ValueAsString);
                }
            }
            finally
            {
                server.Close();
            }
        }

        [Fact]
        public void Udp_ServerMadeClientClosed_ServerStillAnswers()
        {
            var port = FreeUdpPort();
            var server = new UdpMessageServer(Loopback(port));
            try
            {
                // The handler answers and then closes the client the server made for the sender
                server.Start((c, m) => { c.SendMessageAsync(m.Topic, 2, new Ping { Text = "re:" + m.GetBody<Ping>().Text }, m.Metadata).Wait(); ((UdpMessageClient)c).Close(); }, (c, e) => { });

                // A second, new client must still get an answer after the first server-made client
                // was closed.
                foreach (var text in new[] { "one", "two" })
                    using (var client = new UdpMessageClient("127.0.0.1", port))
                        Assert.Equal("re:" + text, client.GetResponseSync("UREQ", 1, new Ping { Text = text }, null, 3000).GetBody<Ping>().Text);
            }
            finally
            {
                server.Close();
            }
        }

        [Fact]
        public void Udp_ServerOnIPv6Address_ReceivesDatagrams()
        {
            var bytes = new byte[] { 0, 1, 0, 40 }.Concat(System.Text.Encoding.UTF8.GetBytes("#NotDrale!")).Concat(new byte[26]).ToArray();
            var port = FreeUdpPort();
            Exception reported = null;
            // Binds to the IPv6 loopback; the bad-header error reported below proves the datagram
            // reached this server.
            var server = new UdpMessageServer(new SocketServerConfig { SocketPort = port, LocalIpAddress = "::1" });
            try
            {
                server.Start((c, m) => { }, (c, e) => reported = e);
                using (var raw = new UdpClient(AddressFamily.InterNetworkV6))
                    raw.Send(bytes, bytes.Length, new IPEndPoint(IPAddress.IPv6Loopback, port));

                WaitFor(() => reported != null);
                Assert.Contains("header key", reported.ToString());
            }
            finally
            {
                server.Close();
            }
        }

        [Fact]
        public void Discovery_ListenerAnswersUpdateDownloaderRequest()
        {
            var port = FreeUdpPort();
            using (var listener = new DiscoverableServiceListener(Loopback(port)))
            {
                listener.Start();
                // As UpdateDownloader.DiscoverEndpointOnNetwork asks, but at the listener's loopback address
                using (var client = new UdpMessageClient(IPAddress.Loopback, port))
                {
                    // Sent with no body; the reply's first body describes the listener.
                    var found = client.GetResponseSync("CAPPCENTRAL_DISCOVERY_REQUEST", 1, timeoutInMillis: 2000).GetBody<DiscoverServiceResponseBody>(0, false);

                    // The listener reports the machine's host name and its own port.
                    Assert.Equal(Dns.GetHostName(), found.Host);
                    Assert.Equal(port, found.Port);
                }
            }
        }
    }
}
