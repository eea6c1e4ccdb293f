/*
 * Client-side connection that reconnects on its own. Enabling starts one background loop that
 * creates a socket, connects, and runs the inherited receive loop until the link drops, then
 * sleeps a second and tries again. Disabling closes the current socket, which ends Run or the
 * pending connect, and the loop exits at its next check. The enable, running and sock fields are
 * guarded by lock(this), the same lock SendPacket takes.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace FObjBase
{
    /// <summary>
    /// 客户端的连接。Enable 后连接 RemoteEP，没连上或断开了，大约每秒再连一次
    /// </summary>
    public class TCPCConn : TCPConn
    {
        public IPEndPoint RemoteEP;
        bool enable;
        bool running;

        public TCPCConn(IPEndPoint ep)
        {
            RemoteEP = ep;
        }

        public bool Enable
        {
            get { return enable; }
            set
            {
                lock (this)
                {
                    if (value == enable)
                        return;
                    enable = value;
                    if (enable)
                    {
                        //还在的循环会再连，不另开一个
                        if (!running)
                            new Thread(Loop) { IsBackground = true }.Start();
                        // running is cleared only by the loop itself under this lock, so turning
                        // Enable off and on within the sleep reuses the old loop instead of
                        // starting a second one.
                        running = true;
                    }
                    else if (sock != null)
                        sock.Close();
                }
            }
        }

        void Loop()
        {
            while (true)
            {
                lock (this)
                {
                    if (!enable)
                    {
                        running = false;
                        return;
                    }
                    sock = new Socket(RemoteEP.AddressFamily, SocketType.Stream, ProtocolType.Tcp);
                }
                try
                {
                    sock.Connect(RemoteEP);
                    Run();
                }
                catch
                {
                    //没连上
                }
                Thread.Sleep(1000);
            }
        }
    }
}
