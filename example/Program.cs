/*
 * Demonstrates the library end to end in one process: a server object system listens on a loopback
 * port and a client system connects to it, each with one Node. Main sends sense, set, get and call
 * requests from the client's viewer to the server's store. After each request it blocks on the
 * viewer's semaphore until the matching callback has printed. Each step therefore finishes before
 * the next is sent, and a missing answer ends the run with a TimeoutException after five seconds.
 */
using System;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;

namespace FObjBase.Example
{
    /// <summary>
    /// An object of the caller. On the server it holds a value, pushes it to its senses when it is set,
    /// and answers a call with the param reversed; on the client it prints what comes back.
    /// </summary>
    class Node : IFObj
    {
        public FObjSys CurrObjSys { get; }
        public uint ID { get; set; }
        /// <summary>
        /// Starts at zero; each Print adds one and each Wait takes one, so every request in Main
        /// must produce exactly one printed callback.
        /// </summary>
        public readonly SemaphoreSlim Reached = new SemaphoreSlim(0);
        byte[] value = new byte[0];

        public Node(FObjSys sys)
        {
            CurrObjSys = sys;
            sys.ObjAdd(this);
        }

        void Print(string what)
        {
            Console.WriteLine(what);
            Reached.Release();
        }
        public void Wait()
        {
            if (!Reached.Wait(5000))
                throw new TimeoutException();
        }

        public void ConnectNotify(IFConn from)
        {
            Print("connected: " + from.IsConnected);
        }
        public int ProcessEx(IFConn from, uint srcid, uint magic, ushort info_no, byte[] infodata, out byte[] retdata)
        {
            retdata = null;
            // Handles no custom message: retdata stays null and -1 is returned for every info
            // number.
            return -1;
        }
        public void PushGetValue(IFConn from, uint srcid, ushort memid, byte[] infodata)
        {
            Print("got value: " + Encoding.UTF8.GetString(infodata));
        }
        public void PushCallFunction(IFConn from, uint srcid, uint magic, ushort funcid, byte[] retdata, object AsyncDelegate, object AsyncState)
        {
            Print("call answered: " + Encoding.UTF8.GetString(retdata));
        }
        public void PushInfo(IFConn from, uint srcid, ushort infoid, byte[] infodata)
        {
            Print("pushed info: " + Encoding.UTF8.GetString(infodata));
        }
        public void PushCallFunctionBigSizeStatus(IFConn from, uint srcid, uint magic, ushort funcid, int total_size, int download_size, object AsyncState)
        {
        }
        public void GetValue(IFConn from, uint srcid, ushort memid, out byte[] infodata)
        {
            infodata = value;
        }
        public void SetValue(IFConn from, uint srcid, ushort memid, byte[] infodata)
        {
            value = infodata;
            CurrObjSys.PushObjInfoEx(this, memid, value);
        }
        public void CallFunction(IFConn from, uint srcid, uint magic, ushort funcid, byte[] infodata)
        {
            // Bytes are reversed, not characters, so a value of abc comes back as cba.
            CurrObjSys.PushCallFunctionEx(from, srcid, ID, magic, funcid, infodata.Reverse().ToArray());
        }
        public void Dispose()
        {
        }
    }

    class Program
    {
        /// <summary>
        /// dotnet run --project example -- PORT VALUE
        /// </summary>
        static void Main(string[] args)
        {
            // Needs two arguments: args[0] is the port and args[1] the value; a missing or
            // non-numeric port throws before anything starts.
            var ep = new IPEndPoint(IPAddress.Loopback, int.Parse(args[0]));
            byte[] value = Encoding.UTF8.GetBytes(args[1]);

            var server = new FObjSys();
            var store = new Node(server);
            server.Start_Conn_Server(ep);

            var client = new FObjSys();
            var viewer = new Node(client);
            var conn = client.Connect_to_Another_OBJSys(ep, viewer.ID);
            // The first release comes from ConnectNotify, so requests are sent only once the
            // client has been told of the connection.
            viewer.Wait();

            // Mask 1 is bit 0, the member number the set below uses, so the store's push after the
            // set reaches the viewer; the sense must be added before the set for that push to be
            // seen.
            client.SenseConfigEx(conn, store.ID, viewer.ID, 1, SENSE_CONFIG.ADD);
            client.SetValueEx(conn, store.ID, viewer.ID, 0, value);
            viewer.Wait();
            client.GetValueEx(conn, store.ID, viewer.ID, 0);
            viewer.Wait();
            client.CallFunctionEx(conn, store.ID, viewer.ID, 0, value);
            viewer.Wait();
            client.Disconnect_to_Another_OBJSys(ep, viewer.ID);
        }
    }
}
