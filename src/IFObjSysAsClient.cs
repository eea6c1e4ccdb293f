/*
 * Declares the client-side contract of an object system. It registers local objects and hands out
 * free IDs, and it opens or closes links to another system at an IPEndPoint for a set of object
 * IDs. Its requests each name a connection, a destination ID and a source ID.
 */
using System;
using System.Net;

namespace FObjBase
{
    public interface IFObjSysAsClient
    {
        void ObjAdd(IFObj obj);
        uint GetFreeObjID();
        void ObjRemove(IFObj obj, IFConn conn);
        /// <summary>
        /// objids is a params array, so it may be passed empty.
        /// </summary>
        TCPCConn Connect_to_Another_OBJSys(IPEndPoint ep, params uint[] objids);
        void Disconnect_to_Another_OBJSys(IPEndPoint ep, params uint[] objids);

        void SenseConfigEx(IFConn s1, uint objid, uint senobjid, uint sense_mask, SENSE_CONFIG action);
        void SendMessageEx(IFConn s1, uint destid, uint srcid, uint magic, ushort info_no, byte[] info_data);
        void GetValueEx(IFConn s1, uint destid, uint srcid, ushort memid);
        void SetValueEx(IFConn s1, uint destid, uint srcid, ushort memid, byte[] value);
        uint CallFunctionEx(IFConn s1, uint destid, uint srcid, ushort funcid, byte[] param, Object AsyncDelegate, Object AsyncState);
        /// <summary>
        /// This overload omits the async delegate and state; both overloads return a uint.
        /// </summary>
        uint CallFunctionEx(IFConn s1, uint destid, uint srcid, ushort funcid, byte[] param);
    }
}
