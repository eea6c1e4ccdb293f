/*
 * Declares the server-side contract: it registers objects, starts a connection server on an
 * endpoint for given object IDs, and pushes info or call results to one target, to no named
 * target, or to all but one.
 */
using System.Net;

namespace FObjBase
{
    public interface IFObjSysAsServer
    {
        void ObjAdd(IFObj obj);
        void ObjRemove(IFObj obj);
        void Start_Conn_Server(IPEndPoint ep, params uint[] objids);

        void PushObjInfoEx(IFObj srcobj, ushort infoid, byte[] infodata, IFConn s1, uint destid);
        void PushObjInfoEx(IFObj srcobj, ushort infoid, byte[] infodata);
        void PushObjInfoEx_except(IFObj srcobj, ushort infoid, byte[] infodata, IFConn except_s1, uint except_destid);
        void PushCallFunctionEx(IFConn s1, uint destid, uint srcid, uint magic, ushort funcid, byte[] retdata);
    }
}
