/*
 * Declares the contract for a disposable object that belongs to an FObjSys and is addressed by a
 * settable uint ID. Most operations receive the originating connection and the sender's object ID,
 * and payloads travel as raw byte arrays.
 */
using System;

namespace FObjBase
{
    public interface IFObj : IDisposable
    {
        FObjSys CurrObjSys { get; }

        uint ID { get; set; }

        void ConnectNotify(IFConn from);
        /// <summary>
        /// Returns an int and passes reply bytes back through retdata, so one call yields both a
        /// status value and a payload.
        /// </summary>
        int ProcessEx(IFConn from, uint srcid, uint magic, ushort info_no, byte[] infodata, out byte[] retdata);
        void PushGetValue(IFConn from, uint srcid, ushort memid, byte[] infodata);
        /// <summary>
        /// AsyncDelegate and AsyncState are untyped objects, so the implementation must cast them.
        /// </summary>
        void PushCallFunction(IFConn from, uint srcid, uint magic, ushort funcid, byte[] retdata, Object AsyncDelegate, Object AsyncState);
        void PushInfo(IFConn from, uint srcid, ushort infoid, byte[] infodata);
        void PushCallFunctionBigSizeStatus(IFConn from, uint srcid, uint magic, ushort funcid, int total_size, int download_size, Object AsyncState);

        void GetValue(IFConn from, uint srcid, ushort memid, out byte[] infodata);
        void SetValue(IFConn from, uint srcid, ushort memid, byte[] infodata);
        void CallFunction(IFConn from, uint srcid, uint magic, ushort funcid, byte[] infodata);
    }
}
