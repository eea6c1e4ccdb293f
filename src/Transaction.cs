/*
 * Holds one chunked transfer of a large payload, plus the async delegate and state of a call. A
 * sender sets Buf and Size and calls GetBigSize until it returns true, then calls Reset; a
 * receiver feeds each Pack_BigSize to ToBuf until it returns true. Example: 40000 bytes go as
 * chunks at 0, 16384 and 32768, of 16384, 16384 and 7232 bytes.
 */
using System;

namespace FObjBase
{
    /// <summary>
    /// 一次交易，由 Conn + Magic 找到。大包分块发送与接收，CallFunctionEx 的 AsyncDelegate, AsyncState 也放这里
    /// </summary>
    public class Transaction
    {
        /// <summary>
        /// 大包每块最多的字节数
        /// </summary>
        public const int BlockSize = 16384;

        public IFConn Conn;
        public UInt32 SrcObjID;
        public UInt32 Magic;
        public int Size;
        public int Position;
        public byte[] Buf;
        public UInt16 InfoId;
        public UInt16 FuncID;
        public object AsyncDelegate;
        public object AsyncState;

        /// <summary>
        /// 从 Position 取下一块
        /// </summary>
        /// <returns>是最后一块</returns>
        public bool GetBigSize(out Pack_BigSize pbs)
        {
            // With nothing left, Size - Position is 0, which gives an empty chunk and true.
            int len = Math.Min(BlockSize, Size - Position);
            pbs = new Pack_BigSize();
            pbs.infoid = InfoId;
            pbs.funcid = FuncID;
            pbs.size = Size;
            pbs.position = Position;
            pbs.buf = Buf[Position..(Position + len)];
            Position += len;
            return Position >= Size;
        }

        /// <summary>
        /// 最后一块发送后，清除发送的数据
        /// </summary>
        /// <returns>可以删除交易；false 时交易要留着，把 AsyncDelegate, AsyncState 交给 CallFunctionEx 的回复</returns>
        public bool Reset()
        {
            Buf = null;
            Size = 0;
            Position = 0;
            return AsyncDelegate == null && AsyncState == null;
        }

        /// <summary>
        /// 接收一块，第一块带来 InfoId, FuncID, Size
        /// </summary>
        /// <returns>全部收到</returns>
        public bool ToBuf(Pack_BigSize pbs)
        {
            // Only the first chunk allocates; the size and ids in later chunks are ignored.
            if (Buf == null)
            {
                InfoId = pbs.infoid;
                FuncID = pbs.funcid;
                Size = pbs.size;
                Buf = new byte[Size];
            }
            pbs.buf.CopyTo(Buf, pbs.position);
            // Position is the end of this chunk, not a running sum, so completion depends on
            // chunks arriving in increasing order.
            Position = pbs.position + pbs.buf.Length;
            return Position >= Size;
        }
    }
}
