/*
 * Byte layouts of the message levels, each with ToBytes and TryParse. Pack_Proto is the outer
 * header of three 4-byte IDs and a 2-byte info code, Pack_GetSetPushCall puts a 2-byte id before
 * its data, and Pack_BigSize carries one chunk of a large payload. Numbers go through BitConverter
 * in the machine's byte order, so both ends must share it. Each TryParse takes everything after
 * its fixed header as the trailing data, copied by the range slice, and returns false when the
 * input is shorter than that header.
 */
using System;
using System.Collections.Generic;

namespace FObjBase
{
    /// <summary>
    /// 一条消息: destid, srcid, magic, info, 后面全是 buf
    /// </summary>
    public class Pack_Proto : IPack
    {
        public UInt32 destid;
        public UInt32 srcid;
        public UInt32 magic;
        public UInt16 info;
        public byte[] buf;

        public byte[] ToBytes()
        {
            List<byte> bytes = new List<byte>();
            bytes.AddRange(BitConverter.GetBytes(destid));
            bytes.AddRange(BitConverter.GetBytes(srcid));
            bytes.AddRange(BitConverter.GetBytes(magic));
            bytes.AddRange(BitConverter.GetBytes(info));
            // A null buf writes the header only, which parses back as an empty array, not null.
            if (buf != null)
                bytes.AddRange(buf);
            return bytes.ToArray();
        }

        public bool TryParse(byte[] value)
        {
            // 14 is 4+4+4+2; exactly 14 bytes gives an empty buf. When this returns false, no
            // field is changed.
            if (value.Length < 14)
                return false;
            destid = BitConverter.ToUInt32(value, 0);
            srcid = BitConverter.ToUInt32(value, 4);
            magic = BitConverter.ToUInt32(value, 8);
            info = BitConverter.ToUInt16(value, 12);
            buf = value[14..];
            return true;
        }
    }

    /// <summary>
    /// Get, Set, Push, Call 的内容: infoid, 后面全是 infodata
    /// </summary>
    public class Pack_GetSetPushCall : IPack
    {
        public UInt16 infoid;
        public byte[] infodata;

        public byte[] ToBytes()
        {
            List<byte> bytes = new List<byte>();
            bytes.AddRange(BitConverter.GetBytes(infoid));
            if (infodata != null)
                bytes.AddRange(infodata);
            return bytes.ToArray();
        }

        public bool TryParse(byte[] value)
        {
            if (value.Length < 2)
                return false;
            infoid = BitConverter.ToUInt16(value, 0);
            infodata = value[2..];
            return true;
        }
    }

    /// <summary>
    /// 大包的一块: 交易的 infoid, funcid, 总大小, 这一块的位置, 后面全是这一块的数据
    /// </summary>
    public class Pack_BigSize : IPack
    {
        public UInt16 infoid;
        public UInt16 funcid;
        public int size;
        public int position;
        public byte[] buf;

        public byte[] ToBytes()
        {
            List<byte> bytes = new List<byte>();
            bytes.AddRange(BitConverter.GetBytes(infoid));
            bytes.AddRange(BitConverter.GetBytes(funcid));
            bytes.AddRange(BitConverter.GetBytes(size));
            bytes.AddRange(BitConverter.GetBytes(position));
            // Unlike the other layouts, buf must be set here; a null buf makes AddRange throw.
            bytes.AddRange(buf);
            return bytes.ToArray();
        }

        public bool TryParse(byte[] value)
        {
            if (value.Length < 12)
                return false;
            infoid = BitConverter.ToUInt16(value, 0);
            funcid = BitConverter.ToUInt16(value, 2);
            size = BitConverter.ToInt32(value, 4);
            position = BitConverter.ToInt32(value, 8);
            buf = value[12..];
            // The fields are already overwritten when this refuses a chunk. Example: size 10,
            // position 8 and 4 bytes end at 12, past size, so the result is false.
            if (position < 0 || position + buf.Length > size)
                return false;
            return true;
        }
    }
}
