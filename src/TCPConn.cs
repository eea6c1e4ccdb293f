/*
 * Framed TCP connection: SendPacket writes a 4-byte length in BitConverter byte order followed by
 * the packet, and Run reads frames back one at a time and hands each to ParsePacket. Run belongs
 * to a single receive thread per connection. It calls ConnectAction once with IsConnected true on
 * start and once with false after the socket closes. The static sync lock is shared by every
 * connection in the process, so the handlers of a server and a client in one process also never
 * overlap.
 */
using System;
using System.IO;
using System.Net.Sockets;
using System.Threading;

namespace FObjBase
{
    /// <summary>
    /// TCPListen 接受的连接。每个包前面有 4 字节的长度，对方的 ParsePacket 收到的正是 SendPacket 发出的包
    /// </summary>
    public class TCPConn : IFConn
    {
        /// <summary>
        /// 所有连接的 ParsePacket 与 ConnectAction 一个一个地执行
        /// </summary>
        static readonly object sync = new object();

        public ParsePacketHandler ParsePacket;
        public Action<IFConn> ConnectAction;
        protected Socket sock;

        public bool IsConnected { get; private set; }
        public UInt32 TranID { get; set; }

        protected TCPConn()
        {
        }
        /// <summary>
        /// Accepted sockets start receiving at once on a background thread.
        /// </summary>
        internal TCPConn(Socket sock, ParsePacketHandler parsePacket, Action<IFConn> connectAction)
        {
            this.sock = sock;
            ParsePacket = parsePacket;
            ConnectAction = connectAction;
            new Thread(Run) { IsBackground = true }.Start();
        }

        public void SendPacket(byte[] packet)
        {
            // Example: a 14-byte packet becomes 18 bytes, the first four holding 14.
            byte[] buf = new byte[4 + packet.Length];
            BitConverter.GetBytes(packet.Length).CopyTo(buf, 0);
            packet.CopyTo(buf, 4);
            // Keeps the frames of concurrent senders from interleaving; a failed send drops the
            // packet without notice.
            lock (this)
            {
                try
                {
                    sock.Send(buf);
                }
                catch
                {
                    //没连上，或已断开
                }
            }
        }

        /// <summary>
        /// 收包，直到断开，或 ParsePacket 返回 false
        /// </summary>
        protected void Run()
        {
            // Turns off Nagle batching so small packets go out at once.
            sock.NoDelay = true;
            IsConnected = true;
            lock (sync) ConnectAction(this);
            try
            {
                var stream = new NetworkStream(sock);
                byte[] len = new byte[4];
                byte[] block = new byte[16384];
                while (true)
                {
                    // ReadExactly throws at end of stream, which ends the loop through the catch.
                    stream.ReadExactly(len);
                    //按收到的字节增长，不按对方给的长度一次分配
                    var packet = new MemoryStream();
                    // A zero or negative length reads nothing and passes an empty packet. Example:
                    // a length of 40000 is read as 16384, 16384 and 7232 bytes.
                    for (int left = BitConverter.ToInt32(len, 0), n; left > 0; left -= n)
                    {
                        n = Math.Min(left, block.Length);
                        stream.ReadExactly(block, 0, n);
                        packet.Write(block, 0, n);
                    }
                    lock (sync)
                    {
                        if (!ParsePacket(packet.ToArray(), this))
                            break;
                    }
                }
            }
            catch
            {
                //断开，或解析包出错
            }
            sock.Close();
            IsConnected = false;
            lock (sync) ConnectAction(this);
        }
    }
}
