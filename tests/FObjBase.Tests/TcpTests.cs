/*
 * Each test gets a fresh server object system listening on a free loopback port and a client
 * connected to it, with one object each. The constructor waits until both objects have been told
 * of the connection, and Dispose disconnects the client. Results arrive on connection threads, so
 * tests poll with Until for counts in the TestObj queues rather than asserting at once.
 */
using System;
using System.Linq;
using System.Net;
using System.Threading;
using NLog;
using NLog.Config;
using NLog.Targets;
using Xunit;
using static FObjBase.Tests.TestObj;

namespace FObjBase.Tests
{
    /// <summary>
    /// A server FObjSys and a client FObjSys over 127.0.0.1, one object each
    /// </summary>
    public class TcpTests : IDisposable
    {
        readonly IPEndPoint ep = FreeEP();
        readonly FObjSys server = new FObjSys();
        readonly FObjSys client = new FObjSys();
        readonly TestObj sobj, cobj;
        readonly TCPCConn conn;
        readonly byte[] big = Enumerable.Range(0, 40000).Select(i => (byte)(i * 7)).ToArray();
        string Big => Convert.ToHexString(big);

        public TcpTests()
        {
            sobj = new TestObj(server);
            cobj = new TestObj(client);
            // sobj.ID is given here, and the constructor waits for sobj to be notified of the
            // accepted connection too.
            server.Start_Conn_Server(ep, sobj.ID);
            conn = client.Connect_to_Another_OBJSys(ep, cobj.ID);
            Until(() => cobj.Conns.Count == 1 && sobj.Conns.Count == 1);
        }

        public void Dispose()
        {
            client.Disconnect_to_Another_OBJSys(ep, cobj.ID);
        }

        /// <summary>
        /// All that the server sent before this has reached the client
        /// </summary>
        void RoundTrip()
        {
            // The server answers in order on one TCP stream, so once this get is answered, every
            // earlier request has been handled and everything the server sent before it has
            // arrived.
            int n = cobj.Got.Count;
            client.GetValueEx(conn, sobj.ID, cobj.ID, 0);
            Until(() => cobj.Got.Count == n + 1);
        }

        [Fact]
        public void ConnectNotifiesBothSidesAndDisconnectCloses()
        {
            Assert.True(cobj.Conns.Single().IsConnected);
            Assert.True(sobj.Conns.Single().IsConnected);

            var second = new TestObj(client);
            // A second connect to the same endpoint shares the existing connection and notifies
            // the new object right away.
            Assert.Same(conn, client.Connect_to_Another_OBJSys(ep, second.ID));
            Assert.True(second.Conns.Single().IsConnected);

            // Disconnecting one of two users tells only cobj, with an object that reports false
            // while conn itself stays connected.
            client.Disconnect_to_Another_OBJSys(ep, cobj.ID);
            Assert.False(cobj.Conns.Last().IsConnected);
            Assert.True(conn.IsConnected);

            // With the last user gone the socket closes, and the server sees its second
            // notification, now disconnected.
            client.Disconnect_to_Another_OBJSys(ep, second.ID);
            Until(() => sobj.Conns.Count == 2);
            Assert.False(sobj.Conns.Last().IsConnected);
            Assert.False(conn.IsConnected);
        }

        [Fact]
        public void ClientRetriesUntilServerListensOnNewEndPoint()
        {
            var later = FreeEP();
            var second = new TestObj(client);
            var conn2 = client.Connect_to_Another_OBJSys(later, second.ID);
            // Nobody listens on later yet, so after 200 ms the connection is still down and
            // retrying.
            Thread.Sleep(200);
            Assert.False(conn2.IsConnected);
            server.Start_Conn_Server(later);
            Until(() => second.Conns.Count == 1 && conn2.IsConnected);

            //turned off and on within the retry second: one loop connects again, once
            conn2.Enable = false;
            conn2.Enable = true;
            // second gets three notifications in all: connect, drop and reconnect. The wait below
            // checks that no second loop connects again.
            Until(() => second.Conns.Count == 3 && conn2.IsConnected);
            Thread.Sleep(1500);
            Assert.Equal(3, second.Conns.Count);
            // One from the constructor's connection, plus accept, close and re-accept on the new
            // endpoint.
            Assert.Equal(4, sobj.Conns.Count);
            client.Disconnect_to_Another_OBJSys(later, second.ID);
        }

        [Fact]
        public void GetAndSetValue()
        {
            sobj.Value = new byte[] { 1, 2, 3 };
            client.GetValueEx(conn, sobj.ID, cobj.ID, 7);
            client.SetValueEx(conn, sobj.ID, cobj.ID, 8, new byte[] { 9 });
            Until(() => cobj.Got.Count == 1 && sobj.Sets.Count == 1);
            Assert.Equal(((UInt16)7, "010203"), cobj.Got.Single());
            Assert.Equal(((UInt16)8, "09"), sobj.Sets.Single());
        }

        [Fact]
        public void CallFunctionAnswersWithAsyncDelegateAndState()
        {
            var asyncDelegate = new object();
            client.CallFunctionEx(conn, sobj.ID, cobj.ID, 5, new byte[] { 1, 2 }, asyncDelegate, "state");
            client.CallFunctionEx(conn, sobj.ID, cobj.ID, 6, new byte[] { 3 });
            Until(() => cobj.Calls.Count == 2);
            Assert.Equal(((UInt16)5, "0102", asyncDelegate, (object)"state"), cobj.Calls.First());
            Assert.Equal(((UInt16)6, "03", (object)null, (object)null), cobj.Calls.Last());
        }

        [Fact]
        public void PushReachesSensesInMask()
        {
            var other = new TestObj(client);
            client.Connect_to_Another_OBJSys(ep, other.ID);
            client.SenseConfigEx(conn, sobj.ID, cobj.ID, 1u << 3, SENSE_CONFIG.ADD);
            client.SenseConfigEx(conn, sobj.ID, other.ID, 1u << 3, SENSE_CONFIG.ADD);
            // Makes sure both sense configurations are applied before the server pushes.
            RoundTrip();
            var sconn = sobj.Conns.Single();

            server.PushObjInfoEx(sobj, 3, new byte[] { 1 });
            server.PushObjInfoEx(sobj, 4, new byte[] { 2 });
            // Member 3 reaches every sense except cobj on sconn, so only other gets 03.
            server.PushObjInfoEx_except(sobj, 3, new byte[] { 3 }, sconn, cobj.ID);
            // Aimed at one object, this reaches cobj even though member 9 is outside its mask.
            server.PushObjInfoEx(sobj, 9, new byte[] { 4 }, sconn, cobj.ID);
            client.SenseConfigEx(conn, sobj.ID, cobj.ID, 1u << 3, SENSE_CONFIG.REMOVE);
            RoundTrip();
            server.PushObjInfoEx(sobj, 3, new byte[] { 5 });
            RoundTrip();

            // cobj gets only 01 and the directed 04; other, still sensing, gets all three member-3
            // pushes.
            Assert.Equal(new[] { ((UInt16)3, "01"), ((UInt16)9, "04") }, cobj.Infos);
            Assert.Equal(new[] { "01", "03", "05" }, other.Infos.Select(i => i.Item2));
        }

        [Fact]
        public void BigPayloadsTravelBothWays()
        {
            // 40000 bytes is more than one 16384-byte block, so each direction goes in chunks; the
            // i*7 pattern makes a chunk at the wrong offset fail the comparison.
            client.SetValueEx(conn, sobj.ID, cobj.ID, 1, big);
            Until(() => sobj.Sets.Count == 1);
            Assert.Equal(Big, sobj.Sets.Single().Item2);

            var asyncDelegate = new object();
            client.CallFunctionEx(conn, sobj.ID, cobj.ID, 2, big, asyncDelegate, "state");
            Until(() => cobj.Calls.Count == 1);
            Assert.Equal(((UInt16)2, Big, asyncDelegate, (object)"state"), cobj.Calls.Single());
            // One progress report per received chunk of the answer, at 16384, 32768 and then 40000
            // bytes, each with the call's state.
            Assert.Equal(new[] { (40000, 16384, (object)"state"), (40000, 32768, "state"), (40000, 40000, "state") }, cobj.Status);

            sobj.Value = big;
            client.GetValueEx(conn, sobj.ID, cobj.ID, 3);
            Until(() => cobj.Got.Count == 1);
            Assert.Equal(Big, cobj.Got.Single().Item2);

            server.PushObjInfoEx(sobj, 4, big, sobj.Conns.Single(), cobj.ID);
            Until(() => cobj.Infos.Count == 1);
            Assert.Equal(((UInt16)4, Big), cobj.Infos.Single());
        }

        [Fact]
        public void SendMessageIsAnsweredByProcessEx()
        {
            sobj.Reply = new byte[] { 4, 5 };
            // Custom is the one info number TestObj.ProcessEx answers; its Reply 0405 comes back
            // to cobj's ProcessEx.
            client.SendMessageEx(conn, sobj.ID, cobj.ID, 99, Custom, new byte[] { 1 });
            Until(() => cobj.Processed.Count == 1);
            Assert.Equal("01", sobj.Processed.Single());
            Assert.Equal("0405", cobj.Processed.Single());
        }

        [Fact]
        public void ObjRemoveClearsItsSensesOnServer()
        {
            client.SenseConfigEx(conn, sobj.ID, cobj.ID, 1u << 3, SENSE_CONFIG.ADD);
            // Removing cobj with conn is expected to clear its sense on the server, so the later
            // push reaches nothing even after cobj is added again.
            client.ObjRemove(cobj, conn);
            client.ObjAdd(cobj);
            RoundTrip();
            server.PushObjInfoEx(sobj, 3, new byte[] { 1 });
            RoundTrip();
            Assert.Empty(cobj.Infos);
        }

        [Fact]
        public void BigSetValueWithDebugLogging()
        {
            var target = new MemoryTarget { Layout = "${message}" };
            var config = new LoggingConfiguration();
            config.AddRule(LogLevel.Debug, LogLevel.Fatal, target);
            // Logging configuration is global, so it is reset in finally to keep other tests from
            // logging.
            LogManager.Configuration = config;
            try
            {
                client.SetValueEx(conn, sobj.ID, cobj.ID, 1, big);
                Until(() => sobj.Sets.Count == 1);
                Assert.Equal(Big, sobj.Sets.Single().Item2);
                // Expects the debug log to record sent messages with this prefix.
                Assert.Contains(target.Logs, l => l.StartsWith("(S) SendMessageEx"));
            }
            finally
            {
                LogManager.Configuration = new LoggingConfiguration();
            }
        }
    }
}
