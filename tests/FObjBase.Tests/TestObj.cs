/*
 * Test double for the library's callers: every callback is recorded in a ConcurrentQueue, because
 * callbacks arrive on connection threads while the test thread reads the queues. GetValue answers
 * Value, CallFunction echoes its param back to the caller, and ProcessEx answers Reply to the
 * Custom info number only. Until and FreeEP serve the TCP tests, one polling for a condition and
 * the other picking an unused loopback port.
 */
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Xunit;

namespace FObjBase.Tests
{
    /// <summary>
    /// The library's caller: an object that records what reaches it
    /// </summary>
    class TestObj : IFObj
    {
        /// <summary>
        /// The only info number ProcessEx handles; any other returns -1 with a null retdata.
        /// </summary>
        public const UInt16 Custom = 0x100;

        public FObjSys CurrObjSys { get; }
        public uint ID { get; set; }
        /// <summary>
        /// Data that reaches it is recorded as hex. What GetValue answers; ProcessEx answers Reply to Custom
        /// </summary>
        public byte[] Value = new byte[0];
        public byte[] Reply;

        /// <summary>
        /// One entry per connect or disconnect notification, so the count tells how many changes
        /// reached this object.
        /// </summary>
        public readonly ConcurrentQueue<IFConn> Conns = new ConcurrentQueue<IFConn>();
        public readonly ConcurrentQueue<(UInt16, string)> Sets = new ConcurrentQueue<(UInt16, string)>();
        public readonly ConcurrentQueue<(UInt16, string)> Got = new ConcurrentQueue<(UInt16, string)>();
        public readonly ConcurrentQueue<(UInt16, string)> Infos = new ConcurrentQueue<(UInt16, string)>();
        public readonly ConcurrentQueue<(UInt16, string, object, object)> Calls = new ConcurrentQueue<(UInt16, string, object, object)>();
        /// <summary>
        /// One entry per progress report of a chunked call answer: the total size, the bytes so far
        /// and the async state.
        /// </summary>
        public readonly ConcurrentQueue<(int, int, object)> Status = new ConcurrentQueue<(int, int, object)>();
        public readonly ConcurrentQueue<string> Processed = new ConcurrentQueue<string>();

        public TestObj(FObjSys sys)
        {
            CurrObjSys = sys;
            sys.ObjAdd(this);
        }

        public void ConnectNotify(IFConn from)
        {
            Conns.Enqueue(from);
        }
        public int ProcessEx(IFConn from, uint srcid, uint magic, ushort info_no, byte[] infodata, out byte[] retdata)
        {
            retdata = null;
            if (info_no != Custom)
                return -1;
            Processed.Enqueue(Convert.ToHexString(infodata));
            retdata = Reply;
            // 0 marks the message as handled; retdata is Reply, which may be null.
            return 0;
        }
        public void PushGetValue(IFConn from, uint srcid, ushort memid, byte[] infodata)
        {
            Got.Enqueue((memid, Convert.ToHexString(infodata)));
        }
        public void PushCallFunction(IFConn from, uint srcid, uint magic, ushort funcid, byte[] retdata, object AsyncDelegate, object AsyncState)
        {
            Calls.Enqueue((funcid, Convert.ToHexString(retdata), AsyncDelegate, AsyncState));
        }
        public void PushInfo(IFConn from, uint srcid, ushort infoid, byte[] infodata)
        {
            Infos.Enqueue((infoid, Convert.ToHexString(infodata)));
        }
        public void PushCallFunctionBigSizeStatus(IFConn from, uint srcid, uint magic, ushort funcid, int total_size, int download_size, object AsyncState)
        {
            Status.Enqueue((total_size, download_size, AsyncState));
        }
        public void GetValue(IFConn from, uint srcid, ushort memid, out byte[] infodata)
        {
            infodata = Value;
        }
        public void SetValue(IFConn from, uint srcid, ushort memid, byte[] infodata)
        {
            Sets.Enqueue((memid, Convert.ToHexString(infodata)));
        }
        /// <summary>
        /// Answers with the param it was called with
        /// </summary>
        public void CallFunction(IFConn from, uint srcid, uint magic, ushort funcid, byte[] infodata)
        {
            // Answers to srcid with the same magic and funcid, and with its own ID as the source.
            CurrObjSys.PushCallFunctionEx(from, srcid, ID, magic, funcid, infodata);
        }
        public void Dispose()
        {
        }

        /// <summary>
        /// Checks every 10 ms and fails the test with "timed out" once 10 seconds have passed.
        /// </summary>
        public static void Until(Func<bool> done)
        {
            var sw = Stopwatch.StartNew();
            while (!done())
            {
                Assert.True(sw.ElapsedMilliseconds < 10000, "timed out");
                Thread.Sleep(10);
            }
        }

        public static IPEndPoint FreeEP()
        {
            // Port 0 lets the system choose a free port; the listener is stopped again so the
            // caller can bind it.
            var l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            var ep = (IPEndPoint)l.LocalEndpoint;
            l.Stop();
            return ep;
        }
    }
}
