/*
 * Tests the networking classes over loopback TCP. NetworkIO sends length-prefixed strings. Sdd
 * messages go through a buffer, SOAP and a socket. The publish/subscribe server and client carry
 * published counters, and a client retries while no server listens. Connection builds both ends of
 * one connection. In the pub/sub test the caller routes commands from the server's SddReceived
 * event, and Isolated.WaitFor polls until messages arrive or 20 seconds pass.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Telderix.Applications.Common;
using Xunit;

namespace Telderix.Applications.Common.Tests
{
    [Collection("Library")]
    public class NetworkTests
    {
        /// <summary>Both ends of a loopback TCP connection.</summary>
        private static TcpClient[] Connection()
        {
            // Port 0 lets the system pick a free port. The listener is stopped once the single
            // connection is accepted; both client ends stay open.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var client = new TcpClient();
            client.Connect(IPAddress.Loopback, ((IPEndPoint)listener.LocalEndpoint).Port);
            TcpClient server = listener.AcceptTcpClient();
            listener.Stop();
            return new[] { client, server };
        }

        [Fact]
        public void NetworkIOSendsLengthPrefixedMessages()
        {
            TcpClient[] ends = Connection();
            var writer = new NetworkIO(ends[0].GetStream());
            var reader = new NetworkIO(ends[1].GetStream());
            string error = null;

            Assert.True(writer.Write("hello", ref error));
            // A message of 70000 characters, more than 65535, arrives whole.
            Assert.True(writer.Write(new string('x', 70000), ref error));
            Assert.Equal("hello", reader.Read());
            Assert.Equal(70000, reader.Read().Length);

            // A header that is not a number gives no message; a closed peer gives null.
            byte[] bad = Encoding.ASCII.GetBytes("notanum!");
            // The header is not a number, so Read returns null and gives no message.
            ends[0].GetStream().Write(bad, 0, bad.Length);
            Assert.Null(reader.Read());
            ends[0].Close();
            // Once the peer has closed, Read returns null as well.
            Assert.Null(reader.Read());
        }

        [Fact]
        public void SddRoundTripsThroughABufferAndASocket()
        {
            // The assertions show values come back as strings ("42" for 42) and keys are shown in
            // lower case. A null value is kept: the indexer gives null and the data dump prints
            // 'null'.
            var sdd = new Sdd(Commands.COMMAND, Topic.ServerStats);
            sdd.Add(ServerStats.TotalFilesScanned, 42);
            sdd.Add("Empty", null);
            sdd.Response = "done";

            Sdd copy = Sdd.FromBuffer(Sdd.ToBuffer(sdd));
            // Who, Where and When, set when the Sdd is built, survive the round trip unchanged.
            Assert.Equal(new[] { "COMMAND", "ServerStats", "done", sdd.Who, sdd.Where }, new[] { copy.Command, copy.Topic, copy.Response, copy.Who, copy.Where });
            Assert.Equal(sdd.When, copy.When);
            Assert.Equal("42", copy.GetValue("TotalFilesScanned"));
            Assert.Null(copy["Empty"]);
            Assert.Null(copy.GetValue("Missing"));
            Assert.Equal(sdd.ToString(), copy.ToString());
            Assert.Contains("Key='totalfilesscanned' Value='42'", copy.ToString("data"));
            Assert.Contains("Key='empty' Value='null'", copy.ToString("data"));

            // A deep copy is independent of its source.
            Sdd deep = sdd.DeepCopy();
            deep.Add("TotalFilesScanned", 43);
            Assert.Equal("42", sdd["TotalFilesScanned"]);

            // SOAP: written as a SOAP envelope (Mono cannot read a DateTime field back).
            string soap = Encoding.UTF8.GetString(Sdd.ToSoapBuffer(sdd));
            Assert.Contains("SOAP-ENV:Envelope", soap);
            Assert.Contains("ServerStats", soap);
            Assert.EndsWith(">", soap.TrimEnd(), StringComparison.Ordinal);

            TcpClient[] ends = Connection();
            Assert.True(new SddNetworkIO(ends[0].GetStream()).WriteSdd(sdd));
            Sdd received = new SddNetworkIO(ends[1].GetStream()).ReadSdd();
            Assert.Equal("42", received["TotalFilesScanned"]);
            ends[0].Close();
            string error = "";
            // After the peer closes, ReadSdd returns null and the error text mentions "closed".
            Assert.Null(new SddNetworkIO(ends[1].GetStream()).ReadSdd(ref error));
            Assert.Contains("closed", error);
        }

        [Fact]
        public void PubSubServesSnapshotsAndUpdatesToSubscribersUntilTheyUnsubscribe()
        {
            int port = LibraryFixture.FreePort();
            PubSubServer server = PubSubServer.Singleton;
            var handled = new AutoResetEvent(false);
            // The caller's part: route what clients send by command.
            server.SddReceived += (client, sdd) =>
            {
                if (sdd.Command == Commands.SUBSCRIBE.ToString()) server.Subscribe(client, sdd);
                else if (sdd.Command == Commands.UNUBSCRIBE.ToString()) server.UnsubscribeFromTopic(client, sdd.Who, sdd.Topic);
                else if (sdd.Command == Commands.SNAPSHOT.ToString()) server.SnapShot(client, sdd.Who, sdd.Topic);
                // The event is set after each routed message, so a test can tell that its command
                // was handled before it goes on.
                handled.Set();
            };
            server.StartListeningForConnections(port);
            var counters = new PublishedCollection();
            // The counter is set before anyone subscribes, so the first message the subscriber
            // gets is a snapshot with Files at 5.
            counters.SetTo("stats", "Files", 5);

            var subscriber = new PubSubClient { ConnectionRetryInterval = 100 };
            var received = new List<Sdd>();
            subscriber.SddReceived += (client, sdd) => { lock (received) { received.Add(sdd); } };
            // waitFor(n) blocks until at least n messages have arrived and returns the nth.
            Func<int, Sdd> waitFor = n => { Isolated.WaitFor(() => { lock (received) { return received.Count >= n; } }); return received[n - 1]; };
            // ConnectToServer is polled until it succeeds, in case the server is not yet accepting
            // connections.
            Isolated.WaitFor(() => subscriber.ConnectToServer("127.0.0.1", port));
            try
            {
                subscriber.SubscribeToTopic("stats");
                Assert.Equal("5", waitFor(1)["Files"]);

                counters.Increment("stats", "Files");
                counters.DecrementBy("stats", "Files", 3);
                counters.Decrement("stats", "Files");
                counters.IncrementBy("stats", "Files", 10);
                counters.SetTo("stats", "Errors", 2);
                // Each change publishes the new value: 5 + 1 = 6, 6 - 3 = 3, 3 - 1 = 2, 2 + 10 =
                // 12.
                Assert.Equal(new[] { "6", "3", "2", "12" }, new[] { 2, 3, 4, 5 }.Select(n => waitFor(n)["Files"]));
                Assert.Equal("2", waitFor(6)["Errors"]);
                // Setting Errors publishes a message with only Errors in it, so an update carries
                // just the key that changed.
                Assert.Null(waitFor(6)["Files"]);

                handled.Reset();
                subscriber.Publish(new Sdd(Commands.UNUBSCRIBE, "stats"));
                // Waiting here makes sure the unsubscribe is handled before the increment, so no
                // update is sent for 13.
                Assert.True(handled.WaitOne(20000));
                counters.Increment("stats", "Files");
                subscriber.Publish(new Sdd(Commands.SNAPSHOT, "stats"));
                Sdd snapshot = waitFor(7);
                // The snapshot carries the whole topic: Files at 13 after the unsent increment,
                // and Errors at 2.
                Assert.Equal(new[] { "13", "2" }, new[] { snapshot["Files"], snapshot["Errors"] });
                Thread.Sleep(200);
                // A short wait with no eighth message shows that the increment reached nothing
                // after the unsubscribe.
                Assert.Equal(7, received.Count);
            }
            finally
            {
                // The server is a singleton, so it is shut down here, even if an assertion fails.
                subscriber.Shutdown();
                server.Shutdown();
            }

            // Publishing to new topics while others subscribe to new topics does not deadlock.
            Thread[] busy = new ThreadStart[]
            {
                () => { for (int i = 0; i < 2000; i++) server.Publish(new Sdd(Commands.PUBLISH, "p" + i)); },
                () => { for (int i = 0; i < 2000; i++) server.Subscribe(null, new Sdd(Commands.SUBSCRIBE, "s" + i)); },
            }.Select(body => new Thread(body) { IsBackground = true }).ToArray();
            busy.ForEach(t => t.Start());
            // Each thread must finish within 20 seconds; a deadlock would leave Join returning
            // false.
            Assert.True(busy.All(t => t.Join(20000)));
        }

        [Fact]
        public void PubSubClientRetriesUntilItIsShutDown()
        {
            // Nothing listens: the client retries until it is shut down, and then no more.
            int closures = 0;
            // Nothing listens on the free port, so the connection fails. ConnectionClosed keeps
            // firing as the client retries every 50 ms.
            var retrying = new PubSubClient { ConnectionRetryInterval = 50 };
            retrying.ConnectionClosed += (c, closed) => Interlocked.Increment(ref closures);
            Assert.False(retrying.ConnectToServer("127.0.0.1", LibraryFixture.FreePort()));
            Isolated.WaitFor(() => closures > 2);
            retrying.Shutdown();
            // The first pause lets any attempt already under way finish. After that the count must
            // not change over the next half second.
            Thread.Sleep(200);
            int afterShutdown = closures;
            Thread.Sleep(500);
            Assert.Equal(afterShutdown, closures);
        }
    }
}
