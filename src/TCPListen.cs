/*
 * Server listener. Enabling binds LocalEP, listens with a backlog of 10 and starts a background
 * thread that accepts in a loop, wrapping each socket in a TCPConn that receives on its own
 * thread. Disabling closes the socket, which makes Accept throw and ends that thread.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace FObjBase
{
    /// <summary>
    /// 服务器。Enable 后在 LocalEP 上监听，每个连入的都是 TCPConn，用这里的 ParsePacket 与 ConnectAction
    /// </summary>
    public class TCPListen
    {
        public IPEndPoint LocalEP;
        public ParsePacketHandler ParsePacket;
        public Action<IFConn> ConnectAction;
        Socket listener;

        public TCPListen(IPEndPoint ep)
        {
            LocalEP = ep;
        }

        public bool Enable
        {
            get { return listener != null; }
            set
            {
                if (value == Enable)
                    return;
                if (value)
                {
                    listener = new Socket(LocalEP.AddressFamily, SocketType.Stream, ProtocolType.Tcp);
                    listener.Bind(LocalEP);
                    listener.Listen(10);
                    // The socket is passed as state so the thread keeps the one it was started
                    // with after the field is cleared or replaced.
                    new Thread(Accept) { IsBackground = true }.Start(listener);
                }
                else
                {
                    listener.Close();
                    listener = null;
                }
            }
        }

        void Accept(object state)
        {
            var l = (Socket)state;
            try
            {
                while (true)
                    new TCPConn(l.Accept(), ParsePacket, ConnectAction);
            }
            catch
            {
                //停止监听
            }
        }
    }
}
