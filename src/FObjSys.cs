/*
 * Keeps a registry of IFObj objects and routes get, set, call, push and subscription messages
 * between them, whether the peer is in the same process (FConnLocal) or across TCP. Outgoing
 * traffic passes through the *Ex methods and PushAny into SendMessageEx. Incoming packets, and
 * loopback packets for local connections, go through ParsePacketInClient or ParsePacketInServer,
 * which first offer each packet to the destination object's ProcessEx and otherwise dispatch on
 * the protocol info number. Every request takes a magic number from GetFreeMagic. The shared
 * Transactions list matches replies to their callbacks by magic and connection, and holds payloads
 * above Transaction.BlockSize while they move in chunks through the SetBigSize and
 * Receive_Bigsize_Next exchange. Per-object Sense lists record which remote or local objects
 * subscribe to which info ids.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace FObjBase
{
    /// <summary>
    /// One instance serves as both sides: it owns the outgoing client connections and the optional
    /// listening server. All of its collections are plain lists and dictionaries with no locking.
    /// </summary>
    public class FObjSys :IFObjSysAsClient,IFObjSysAsServer
    {
        private static NLog.Logger logger = NLog.LogManager.GetCurrentClassLogger(); 
        /// <summary>
        /// Points at the instance the static constructor creates, which is also the first entry of
        /// Currents.
        /// </summary>
        public static FObjSys Current;
        /// <summary>
        /// Starts with the one instance the static constructor adds. Nothing in this class adds any
        /// others.
        /// </summary>
        public static List<FObjSys> Currents = new List<FObjSys>();

        /// <summary>
        /// One subscription: the object objid reached over conn wants pushes from the owning object
        /// for each info id whose bit is set in sense_mask.
        /// </summary>
        class Sense
        {
            /// <summary>
            /// Subscribers are told apart by this connection together with objid, so the same id
            /// over two connections gives two separate entries.
            /// </summary>
            public IFConn conn;
            public UInt32 objid;
            /// <summary>
            /// Bit n stands for info id n. For example, 0x5 subscribes to info ids 0 and 2.
            /// </summary>
            public UInt32 sense_mask;
        }

        /// <summary>
        /// Runs once before the first use of FObjSys, so Current is never null when read through
        /// the class.
        /// </summary>
        static FObjSys()
        {
            Currents.Add(new FObjSys());
            Current = Currents[0];
        }

        /// <summary>
        /// Maps each outgoing connection to the local object ids that get ConnectNotify when it
        /// connects or disconnects. Connect_to_Another_OBJSys looks entries up by remote endpoint,
        /// so there is at most one connection per endpoint.
        /// </summary>
        private Dictionary<TCPCConn, List<UInt32>> m_cconns = new Dictionary<TCPCConn, List<uint>>();
        /// <summary>
        /// Local object ids that get ConnectNotify for every connect and disconnect on the
        /// listening server. The list only grows, because Start_Conn_Server appends to it.
        /// </summary>
        private List<UInt32> m_serverConnectedNotifyObjID = new List<uint>();
        /// <summary>
        /// Created on the first Start_Conn_Server call and reused on later calls.
        /// </summary>
        TCPListen m_tcplisten;

        /// <summary>
        /// Pending work keyed by Magic plus Conn. It holds calls still waiting for a reply that
        /// carries an async callback, and big payloads partway through sending or receiving.
        /// </summary>
        List<Transaction > Transactions = new List<Transaction>();
        /// <summary>
        /// Registered objects, each with its subscriber list. Lookups by numeric id scan the keys
        /// (see Find).
        /// </summary>
        Dictionary<IFObj, List<Sense>> Objs = new Dictionary<IFObj, List<Sense>>();
        /// <summary>
        /// Next magic to hand out. Starting at 1 keeps 0 free as the "no call made" result of
        /// CallFunctionEx.
        /// </summary>
        UInt32 free_magic = 1;

        public FObjSys()
        {
        }
        /// <summary>
        /// Registers an object with an empty subscriber list, assigning an id first if it has none.
        /// </summary>
        public void ObjAdd(IFObj obj)
        {
            // ID 0 means unassigned. It is replaced by one more than the largest id in use.
            if (obj.ID == 0) obj.ID = GetFreeObjID();
            // Dictionary.Add throws if the same object is registered twice.
            Objs.Add(obj, new List<Sense>());
        }

        /// <summary>
        /// Sends one protocol packet. A null connection is ignored. Local connections skip the
        /// network and feed the serialized packet back into the server parser, so local and remote
        /// messages share one dispatch path.
        /// </summary>
        public void SendMessageEx(IFConn s1, UInt32 destid, UInt32 srcid, UInt32 magic, UInt16 info_no, byte[] info_data)
        {
            if (s1 == null) return;
            if (s1 is FConnLocal)
            {
                // Serialising and re-parsing here means a local peer sees exactly what a TCP peer
                // would, including the ProcessEx hook.
                ParsePacketInServer(new Pack_Proto { destid = destid, srcid = srcid, magic = magic, info = info_no, buf = info_data }.ToBytes(), s1);
            }
            else			
			{
				Pack_Proto p = new Pack_Proto();
            
            	p.destid = destid;
				p.srcid = srcid;
				p.magic = magic;
				p.info = info_no;
				p.buf = info_data;
				byte[] tcpbuf = p.ToBytes();
				((TCPConn)(s1)).SendPacket(tcpbuf);

                // Debug output is written only for server-side connections. Client connections
                // (TCPCConn) are not logged here; their incoming packets are logged in
                // ParsePacketInClient instead.
                if (!(s1 is TCPCConn))
                {
                    if (logger.IsDebugEnabled)
                    {
                        logger.Debug("(S) SendMessageEx" + Environment.NewLine + Pack_ProtoToString(p));
                    }
                }
			}
        }

        /// <summary>
        /// Formats a byte array as a hex dump for debug logs: a header, then rows of 16 bytes
        /// giving the offset as 8 hex digits, the hex bytes, and a text column.
        /// </summary>
        static string BytesToHexString(byte[] buf)
        {
            // A null buffer prints only the two header lines.
            if (buf == null) buf = new byte[0];
            int addr = 0;
            var retstr = new System.Text.StringBuilder();
            var hexs = new StringBuilder();
            var chars = new StringBuilder();
            retstr.Append("        | 00 01 02 03 04 05 06 07 08 09 0A 0B 0C 0D 0E 0F |                ");
            retstr.AppendLine();
            retstr.Append("--------| -- -- -- -- -- -- -- -- -- -- -- -- -- -- -- -- |----------------");
            retstr.AppendLine();
            for (int i = 0; i < buf.Count(); i++)
            {
                hexs.Append(String.Format("{0:X2} ", buf[i]));
                var ch = (char)buf[i];
                // Only characters strictly between space and '~' appear in the text column, so a
                // space, '~' and every control or high byte appear as a blank.
                if (ch > ' ' && ch < '~')
                {
                    chars.Append(ch);
                }
                else
                {
                    chars.Append(" ");
                }
                // A row is flushed after each 16th byte. Byte index 15 ends row 0, whose offset is
                // 00000000.
                if ((i + 1) % 16 == 0)
                {
                    retstr.Append(String.Format("{0:X08}| {1}|{2}", addr * 16, hexs, chars));
                    addr++;
                    retstr.AppendLine();
                    hexs.Clear();
                    chars.Clear();
                }
            }
            // Pads a short last row so its text column lines up. For 20 bytes, mo = 4, so 12 blank
            // three-character hex slots and 12 spaces are added, and the row is printed with
            // offset 00000010.
            int mo = buf.Count() % 16;
            if (mo > 0)
            {
                for (int i = 0; i < 16 - mo; i++)
                {
                    hexs.Append("   ");
                    chars.Append(" ");
                }
                retstr.Append(String.Format("{0:X08}| {1}|{2}", addr * 16, hexs, chars));
                addr++;
                retstr.AppendLine();
                hexs.Clear();
                chars.Clear();
            }
            return retstr.ToString();
        }

        /// <summary>
        /// Renders the header fields in hex, and the magic in decimal, followed by a hex dump of
        /// the payload, for debug logging.
        /// </summary>
        static string Pack_ProtoToString(Pack_Proto p)
        {
            var cs = new StringBuilder();
            cs.AppendLine(string.Format("destid=0x{0:x8}, srcid=0x{1:x8}, magic={2}, info=0x{3:x4}, buf=", p.destid, p.srcid, p.magic, p.info));
            cs.Append(BytesToHexString(p.buf));
            return cs.ToString();
        }

        /// <summary>
        /// 启动 对象系统的 服务器，为其他对象系统的连入提供支持
        /// </summary>
        /// <param name="ep">本地端点,如果 Any 就是对外提供</param>
        /// <param name="objids">连入时要直接通知对象们。哪怕是一个都不填写也不能为null</param>
        public void Start_Conn_Server(IPEndPoint ep, params UInt32 [] objids)
        {
            // Ids from every call are appended to the list, so repeated starts add to it rather
            // than replacing it, and repeated ids are notified more than once.
            m_serverConnectedNotifyObjID.AddRange(objids);
            if (m_tcplisten == null)
            {
                m_tcplisten = new TCPListen(ep);
                m_tcplisten.ParsePacket = ParsePacketInServer;
                m_tcplisten.ConnectAction = SConnConnectAction;
            }
            else
            {
                // For an existing listener, it is switched off before its endpoint is changed,
                // then switched back on below.
                m_tcplisten.Enable = false;
                m_tcplisten.LocalEP = ep;
            }
            m_tcplisten.Enable = true;
        }


        /// <summary>
        /// Pushes one info item to a single named destination rather than to subscribers. Local
        /// targets get it at once; remote ones get a PushObjInfo packet under a fresh magic.
        /// </summary>
        public void PushObjInfoEx(IFObj srcobj, UInt16 infoid, byte[] infodata, IFConn s1, UInt32 destid)
        {
            if (s1 is FConnLocal)
            {
                var item = Find(destid);
                if (item != null) item.PushInfo(s1, srcobj.ID, infoid, infodata);
                return ;
            }
            PushAny(s1, destid, srcobj.ID, GetFreeMagic(), FuncInfoProtocol.PushObjInfo, infoid, infodata);
        }
        /// <summary>
        /// Broadcasts an info item to every subscriber of srcobj whose mask includes infoid. An
        /// unregistered srcobj is silently ignored.
        /// </summary>
        public void PushObjInfoEx(IFObj srcobj, UInt16 infoid, byte[] infodata)
        {
            if (!Objs.Keys.Contains(srcobj))
                return;
            List<Sense> sense_objs = Objs[srcobj];
            int count = sense_objs.Count;
            for (int x = 0; x < count ;x ++ )
            {
                var a_s = sense_objs[x];
                // For infoid 2 the test bit is 4, so a subscriber with mask 0x5 receives it and
                // one with mask 0x2 is skipped.
                if ((a_s.sense_mask & (1 << infoid)) == 0) continue;

                // Local subscribers are called directly through Find, so a subscriber whose object
                // has since been removed is skipped rather than reported.
                if (a_s.conn is FConnLocal)
                {
                    var item = Find(a_s.objid);
                    if (item != null) item.PushInfo(a_s.conn, srcobj.ID, infoid, infodata);
                }
                else
                    PushAny(a_s.conn, a_s.objid, srcobj.ID, GetFreeMagic(), FuncInfoProtocol.PushObjInfo, infoid, infodata);
 
            }

        }
        /// <summary>
        /// 除了，特定传输口的 对象，禁止的信息外，其他的 推送信息
        /// </summary>
        public void PushObjInfoEx_except(IFObj srcobj,UInt16 infoid,byte[] infodata,IFConn except_s1,UInt32 except_destid)
        {
            // Same broadcast as PushObjInfoEx, with one extra filter.
            if (!Objs.Keys.Contains(srcobj))
                return;
            List<Sense> sense_objs = Objs[srcobj];
            int count = sense_objs.Count; 
            for (int x = 0; x < count; x++)
            {
                var a_s = sense_objs[x];
                if ((a_s.sense_mask & (1 << infoid)) == 0) continue;
                // Both the connection and the object id must match for a subscriber to be skipped.
                // The same id on a different connection still receives the push.
                if (a_s.conn == except_s1 && a_s.objid == except_destid) continue;
                if (a_s.conn is FConnLocal)
                {
                    var item = Find(a_s.objid);
                    if (item != null) item.PushInfo(a_s.conn, srcobj.ID, infoid, infodata);
                    
                }
                else
                    PushAny(a_s.conn, a_s.objid, srcobj.ID, GetFreeMagic(), FuncInfoProtocol.PushObjInfo, infoid, infodata);

            }

        }
        /// <summary>
        /// Sends a function call's result back to the caller. For a local caller, a matching
        /// pending transaction supplies the async delegate and state that CallFunctionEx stored,
        /// and removing it means each callback fires at most once.
        /// </summary>
        public void PushCallFunctionEx(IFConn s1, UInt32 destid, UInt32 srcid, UInt32 magic, UInt16 funcid, byte[] retdata)
        {
            if (s1 == null) return;
            if (s1 is FConnLocal)
            {
                // Matches on magic and connection together, because magic values are only unique
                // within this instance, not across connections.
                var _trans = from t in Transactions
                             where t.Magic == magic && t.Conn ==s1
                             select t;
                if (_trans.Count() > 0)
                {
                    var _tran = _trans.First();
                    Transactions.Remove(_tran);
                    PushCallFunction(s1, srcid, destid, magic, funcid, retdata, _tran.AsyncDelegate, _tran.AsyncState);
                }
                else
                {
                    // With no pending transaction the result is still delivered, only without
                    // callback data.
                    PushCallFunction(s1, srcid, destid, magic, funcid, retdata, null, null);
                }
                return;
            }
            // Remote callers receive a PushCallFunction packet carrying the same magic, so their
            // own parser can find their pending transaction.
            PushAny(s1, destid, srcid, magic, FuncInfoProtocol.PushCallFunction, funcid, retdata);
        }

        private void PushAny(IFConn s1, UInt32 destid, UInt32 srcid, UInt32 magic, UInt16 infoid, UInt16 funcid, byte[] retdata)
        {
            PushAny(s1,destid,srcid,magic,infoid,funcid,retdata,null,null);
        }
		/// <summary>
		/// Wraps an id and payload in a Pack_GetSetPushCall and sends it under the given protocol
		/// info number. Payloads larger than Transaction.BlockSize go through the chunked transfer
		/// instead, and a non-null AsyncDelegate causes a transaction to be recorded so the reply
		/// can be matched.
		/// </summary>
		private void PushAny(IFConn s1, UInt32 destid, UInt32 srcid, UInt32 magic, UInt16 infoid, UInt16 funcid, byte[] retdata,object AsyncDelegate, object AsyncState)
        {
            //处理大包
            if (retdata != null && retdata.Length > Transaction.BlockSize)
            {
                // A second big send that reuses a magic still pending on the same connection is
                // refused with an exception rather than mixing two buffers.
                if (Transactions.Any(tran => tran.Magic == magic && tran.Conn == s1))
                {
                    throw new Exception(string.Format("推送大包出错，在 交易队列已经 magic={0}", magic));
                }
                Transaction t = new Transaction();
                t.Conn = s1;
                // The destination id is stored in SrcObjID. ObjRemove and
                // Disconnect_to_Another_OBJSys later drop transactions by matching object ids
                // against this field.
                t.SrcObjID = destid;
                t.Magic = magic;
                t.Size = retdata.Length;
                // Copying the payload means later changes to the caller's array do not alter
                // chunks still to be sent.
                t.Buf = (byte[])retdata.Clone();
                t.InfoId = infoid;
                t.FuncID = funcid;
                t.AsyncDelegate = AsyncDelegate;
                t.AsyncState = AsyncState;
                Transactions.Add(t);

                // Only the first chunk goes out now. Each later chunk is sent when the peer
                // answers with Receive_Bigsize_Next.
                SendBigSize(s1, destid, srcid, magic);
                return;
            }
            // A small request with a callback still needs a transaction so that the
            // PushCallFunction reply can find the delegate by magic.
            if (AsyncDelegate != null)
            {
                Transaction _tran = new Transaction();
                _tran.Conn = s1;
                _tran.SrcObjID = destid;
                _tran.Magic = magic;
                _tran.InfoId = infoid;
                _tran.FuncID = funcid;
                _tran.AsyncDelegate = AsyncDelegate;
                _tran.AsyncState = AsyncState;
                Transactions.Add(_tran);
            }
            Pack_GetSetPushCall pgspc = new Pack_GetSetPushCall();
            pgspc.infoid = funcid;
            pgspc.infodata = retdata;
            SendMessageEx(s1, destid, srcid, magic, infoid, pgspc.ToBytes());
        }
        /// <summary>
        /// Returns one more than the highest registered id, or 1 when nothing is registered. For
        /// ids 1 and 5 the result is 6. Gaps are never reused.
        /// </summary>
        public UInt32 GetFreeObjID()
        {
            if (Objs.Count > 0)
                return Objs.Max(obj => obj.Key.ID) + 1;
            else
                return 1;
        }
        /// <summary>
        /// Unregisters the object, which drops its subscriber list, and removes its id from every
        /// outgoing connection's notify list.
        /// </summary>
        public void ObjRemove(IFObj obj)
        {
            Objs.Remove(obj);
            foreach (var cc in m_cconns)
            {
                cc.Value.Remove(obj.ID);
            }
        }
        /// <summary>
        /// Also drops transactions tied to the object's id. When a connection is given, it sends
        /// ObjClear so the peer's ClearRemoteObjConn removes the subscriptions and transactions
        /// this object had there.
        /// </summary>
        public void ObjRemove(IFObj obj,IFConn conn)
        {
            ObjRemove(obj);
            Transactions.RemoveAll(t=>t.SrcObjID == obj.ID);
            if (conn != null)
            {
                //external
                SendMessageEx(conn, 0, obj.ID, GetFreeMagic(), FuncInfoProtocol.ObjClear, null);
            }
        }
        /// <summary>
        /// 当前对象主动链接到 另外一个节点的对像上。一个节点，只能有一个对象主动连接一个节点。这个函数可以多次调用
        /// </summary>
        public TCPCConn Connect_to_Another_OBJSys(IPEndPoint ep, params UInt32 [] objids)
        {
            // First throws when no connection to this endpoint exists yet, and the catch then
            // creates one. Other exceptions raised inside the try would also end up creating a new
            // connection.
            try
            {
                var _cc = m_cconns.First(_cc1 => _cc1.Key.RemoteEP.Equals(ep));
                // Ids are appended without checking, so an id already present ends up listed twice
                // and is notified twice.
                _cc.Value.AddRange(objids);
                // If the link is already up, the new ids are notified now, because
                // CConnConnectAction will not run again until the state changes.
                if (_cc.Key.IsConnected)
                {
                    foreach (UInt32 objid in objids)
                    {
                        var item = Find(objid);
                        if (item != null) item.ConnectNotify(_cc.Key);
                    }
                }
                return _cc.Key;
            }
            catch
            {
                TCPCConn new_cc = new TCPCConn(ep);
                new_cc.ParsePacket = ParsePacketInClient;
                new_cc.ConnectAction = CConnConnectAction;
                // The connection is registered before Enable is set, so a connect event raised by
                // enabling it finds its notify list in m_cconns.
                m_cconns.Add(new_cc, new List<uint>(objids));
                new_cc.Enable = true;

                return new_cc;
            }
        }
        /// <summary>
        /// 当前对象主动 断开 与 另外一个节点的对象们的联系。
        /// 如果它们全部和另外一个节点对象分离，那么，这个连接就关闭掉啦。
        /// </summary>
        public void Disconnect_to_Another_OBJSys(IPEndPoint ep, params UInt32[] objids)
        {
            try
            {
                // An unknown endpoint throws here and the catch ends the method without effect.
                var _cc = m_cconns.First(_cc1 => _cc1.Key.RemoteEP.Equals(ep));
                _cc.Value.RemoveAll(objid => objids.Contains(objid));
                // Transactions for the detached ids are dropped on every connection, not just this
                // one, because the filter looks only at SrcObjID.
                Transactions.RemoveAll(t => objids.Contains(t.SrcObjID));
                if (_cc.Key.IsConnected)
                {
                    foreach (UInt32 objid in objids)
                    {
                        var item = Find(objid);
                        // Detached objects are notified with a new, disabled TCPCConn for the same
                        // endpoint rather than the live connection object.
                        if (item != null) item.ConnectNotify(new TCPCConn(ep) { Enable = false });
                    }
                }
                // The connection is closed and forgotten only once no object ids remain attached
                // to it.
                if (_cc.Value.Count == 0)
                {
                    _cc.Key.Enable = false;
                    m_cconns.Remove(_cc.Key);
                }
            }
            catch
            {
            }
        }
        /// <summary>
        /// Asks a remote object to add or clear subscription bits. The payload is one action byte
        /// (0 for ADD, 1 otherwise) followed by the 4-byte mask in BitConverter order, which is the
        /// layout ParsePacketInServer reads.
        /// </summary>
        public void SenseConfigEx(IFConn s1, UInt32 objid, UInt32 senobjid, UInt32 sense_mask,SENSE_CONFIG action)
        {
            if (s1 == null) return;
            List<byte> bytes = new List<byte>();
            if (action == SENSE_CONFIG.ADD)
                bytes.Add(0);
            else
                bytes.Add(1);
            bytes.AddRange(BitConverter.GetBytes(sense_mask));
            SendMessageEx(s1, objid, senobjid, GetFreeMagic(), FuncInfoProtocol.SenseConfig, bytes.ToArray());
        }

        /// <summary>
        /// Reads a member value. A local target is read directly and the value is pushed back to
        /// the requester as PushGetValue with the ids reversed. A null value produces no reply.
        /// </summary>
        public void GetValueEx(IFConn s1, UInt32 destid, UInt32 srcid, UInt16 memid)
        {
            if (s1 == null) return;
            if (s1 is FConnLocal)
            {
                byte[] retvalue = null;
                GetValue(s1, srcid, destid, memid, out retvalue);
                if (retvalue != null)
                    PushGetValue(s1, destid, srcid, memid, retvalue);
            }
            else
                PushAny(s1, destid, srcid, GetFreeMagic(), FuncInfoProtocol.GetValue, memid, null);
        }
        /// <summary>
        /// Writes a member value, either directly for a local target or as a SetValue packet. No
        /// acknowledgement is requested.
        /// </summary>
        public void SetValueEx(IFConn s1, UInt32 destid, UInt32 srcid, UInt16 memid,byte[] value)
        {
            if (s1 == null) return;
            if (s1 is FConnLocal)
            {
                SetValue(s1, srcid, destid, memid, value);

            }else
            PushAny(s1, destid, srcid, GetFreeMagic(), FuncInfoProtocol.SetValue, memid, value);
        }
        /// <summary>
        /// Returns the magic that identifies this call, or 0 when no connection is given.
        /// GetFreeMagic never hands out 0, so 0 always means nothing was sent.
        /// </summary>
        public UInt32 CallFunctionEx(IFConn s1, UInt32 destid, UInt32 srcid, UInt16 funcid, byte[] param,object AsyncDelegate,object AsyncState)
        {
            if (s1 == null) return 0;
            UInt32 magic = GetFreeMagic();
            //如果是本地调用的 ， 就直接调用
            if (s1 is FConnLocal)
            {
                // For local calls a transaction is recorded when either the delegate or the state
                // is set, so PushCallFunctionEx can hand them back when the callee replies.
                if (AsyncDelegate != null || AsyncState != null)
                {
                    Transaction _tran = new Transaction();
                    _tran.Conn = s1;
                    _tran.SrcObjID = destid;
                    _tran.Magic = magic;
                    _tran.AsyncDelegate = AsyncDelegate;
                    _tran.AsyncState = AsyncState;
                    Transactions.Add(_tran);
                }
                CallFunction(s1, srcid, destid, magic, funcid, param);
                return magic;
            }
            // For remote calls PushAny records a transaction only when AsyncDelegate is non-null
            // or the payload needs chunking.
            PushAny(s1, destid, srcid, magic, FuncInfoProtocol.CallFunction, funcid, param,AsyncDelegate,AsyncState);
            return magic;
        }
        public UInt32 CallFunctionEx(IFConn s1, UInt32 destid, UInt32 srcid, UInt16 funcid, byte[] param)
        {
            return CallFunctionEx(s1, destid, srcid, funcid, param, null, null);
        }
        /// <summary>
        /// Sends the next chunk of a pending big transfer identified by magic and connection. It
        /// does nothing when no such transfer exists.
        /// </summary>
        void SendBigSize(IFConn conn,UInt32 destid,UInt32 srcid, UInt32 magic)
        {
            var trans = from t in Transactions
                        where t.Magic == magic & t.Conn == conn
                        select t;
            if (trans.Count() == 0)
                return ;
            Transaction tran = trans.First();
            Pack_BigSize pbs ;
            // When GetBigSize reports true and Reset then reports true, the transaction is removed
            // before the chunk goes out, so a later Receive_Bigsize_Next for this magic finds
            // nothing and is ignored. In both cases the chunk GetBigSize produced is sent.
            if( tran.GetBigSize(out pbs))
            {
                if (tran.Reset())
                {
                    Transactions.Remove(tran);
                }
            }
            SendMessageEx(conn, destid, srcid, magic, FuncInfoProtocol.SetBigSize, pbs.ToBytes());
            
        }
        /// <summary>
        /// Receives one SetBigSize chunk on the client side. It appends the chunk to the
        /// transaction keyed by magic and connection, creating the transaction on the first chunk,
        /// and dispatches the whole buffer once ToBuf reports it complete.
        /// </summary>
        void ReciveBigSizeInClient(IFConn conn, Pack_Proto p)
        {
            Pack_BigSize pbs = new Pack_BigSize();
            if(!pbs.TryParse(p.buf))
                throw new Exception("解析大包出错");
            var trans = from t in Transactions
                        where t.Conn == conn && t.Magic == p.magic
                        select t;
            Transaction trant;
            // A first chunk arrives with no transaction, so one is created here. Only Conn,
            // SrcObjID and Magic are set in this code; InfoId and FuncID are read only after ToBuf
            // has consumed chunks.
            if (trans.Count() == 0)
            {
                trant = new Transaction();
                trant.Conn = conn;
                trant.SrcObjID = p.destid;
                trant.Magic = p.magic;
                Transactions.Add(trant);
            }else if (trans.Count() > 1)
            {
                throw new Exception("接收大包时，出错，交易列表中 有2条或以上的交易号一样");
            }
            else
                trant = trans.First();
            // While incomplete, the sender is asked for the next chunk. The ids are reversed so
            // the request is addressed back to the sending object.
            if (!trant.ToBuf(pbs))
            {
                if (trant.InfoId == FuncInfoProtocol.PushCallFunction)
                {
                    // Call results also report progress (total size against bytes received so far)
                    // to the waiting object before each next-chunk request and once at the end.
                    PushCallFunctionBigSizeStatus(conn, p.srcid, p.destid, p.magic, trant.FuncID, trant.Size, trant.Position, trant.AsyncState);
                }
                SendMessageEx(conn, p.srcid, p.destid, p.magic, FuncInfoProtocol.Receive_Bigsize_Next, null);

            }
            else
            {
                // The transaction is removed before dispatch, so a new transfer reusing this magic
                // starts clean.
                Transactions.Remove(trant);
                if (trant.InfoId == FuncInfoProtocol.PushCallFunction)
                {
                    PushCallFunctionBigSizeStatus(conn, p.srcid, p.destid, p.magic, trant.FuncID, trant.Size, trant.Position, trant.AsyncState);
                }
                // Only the three reply kinds are handled on the client side; any other InfoId
                // completes without delivery.
                switch (trant.InfoId)
                {
                    case FuncInfoProtocol.PushCallFunction:
                        PushCallFunction(conn, p.srcid, p.destid, p.magic, trant.FuncID, trant.Buf, trant.AsyncDelegate, trant.AsyncState);
                        break;
                    case FuncInfoProtocol.PushGetValue:
                        PushGetValue(conn, p.srcid, p.destid, trant.FuncID, trant.Buf);
                        break;
                    case FuncInfoProtocol.PushObjInfo:
                        PushObjInfo(conn, p.srcid, p.destid, trant.FuncID, trant.Buf);
                        break;
                }
                
            }
        }
        /// <summary>
        /// Server-side counterpart of ReciveBigSizeInClient, using the same chunk exchange. Only
        /// CallFunction and SetValue payloads are dispatched when complete, and no progress is
        /// reported.
        /// </summary>
        void ReciveBigSizeInServer(IFConn conn, Pack_Proto p)
        {
            Pack_BigSize pbs = new Pack_BigSize();
            if (!pbs.TryParse(p.buf))
                throw new Exception("解析大包出错");
            var trans = from t in Transactions
                        where t.Conn == conn && t.Magic == p.magic
                        select t;
            Transaction trant;
            if (trans.Count() == 0)
            {
                trant = new Transaction();
                trant.Conn = conn;
                trant.SrcObjID = p.destid;
                trant.Magic = p.magic;
                Transactions.Add(trant);
            }
            else if (trans.Count() > 1)
            {
                throw new Exception("接收大包时，出错，交易列表中 有2条或以上的交易号一样");
            }
            else
                trant = trans.First();
            if (!trant.ToBuf(pbs))
            {
                // Each acknowledgement makes the peer's parser call SendBigSize for the next
                // chunk, so the transfer advances one chunk per round trip.
                SendMessageEx(conn, p.srcid, p.destid, p.magic, FuncInfoProtocol.Receive_Bigsize_Next, null);

            }
            else
            {
                Transactions.Remove(trant);
                switch (trant.InfoId)
                {
                    case FuncInfoProtocol.CallFunction:
                        CallFunction(conn, p.srcid, p.destid, p.magic, trant.FuncID, trant.Buf);
                        break;
                    case FuncInfoProtocol.SetValue:
                        SetValue(conn, p.srcid, p.destid, trant.FuncID, trant.Buf);
                        break;
                }

            }
        }
        //----------------------------end big size

        IFObj Find(UInt32 objid)
        {
            // Returns the registered object with this id, or null. It scans every key, and First
            // throwing on no match is what produces the null.
            try
            {
                return (from obj in Objs
                        where obj.Key.ID == objid
                        select obj.Key).First();
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// 获得一个没有用过的 transaction id
        /// </summary>
        UInt32 GetFreeMagic()
        {
            // Hands out magics in sequence. After 0xFFFFFFFF the counter wraps to 0 and is bumped
            // to 1, so 0 is skipped.
            UInt32 magic = free_magic;
            free_magic ++;
            if (free_magic == 0) free_magic++;
            return magic;
        }

        /// <summary>
        /// Runs on connect and disconnect of an outgoing connection and gives every object listed
        /// for it the same ConnectNotify. Objects read conn.IsConnected to tell which event it is.
        /// </summary>
        private void CConnConnectAction(IFConn conn)
        {
            var cc = (TCPCConn)conn;
            if (logger.IsDebugEnabled)
            {
                logger.Debug(string.Format("(C) CConnConnectAction {0} conn.IsConnected={1}", cc.RemoteEP, conn.IsConnected));
            }
            try
            {
                // A connection already removed from m_cconns makes First throw, and the empty
                // catch turns that into a silent no-op.
                var _cc = m_cconns.First(_cc1 => _cc1.Key == cc);
                foreach (UInt32 objid in _cc.Value)
                {
                    var item = Find(objid);
                    if (item != null) item.ConnectNotify(cc);
                }
            }
            catch { }
        }
        /// <summary>
        /// Runs on connect and disconnect of a server-side connection and notifies the ids given to
        /// Start_Conn_Server.
        /// </summary>
        private void SConnConnectAction(IFConn conn)
        {
            if (logger.IsDebugEnabled)
            {
                if (conn is TCPConn)
                {
                    logger.Debug(string.Format("(S) SConnConnectAction IsConnected={0}", conn.IsConnected));
                }
            }
            foreach (UInt32 objid in m_serverConnectedNotifyObjID)
            {
                var item = Find(objid);
                if (item != null) item.ConnectNotify(conn);
            }
            // On disconnect, every subscription and pending transaction tied to this connection is
            // discarded, so later pushes no longer try to reach the dead peer.
            if (!conn.IsConnected)
            {
                //清除已经发起连接的对象
                for (int x = 0 ; x < Objs.Keys.Count();x ++)
                {
                    List<Sense> sg = Objs.ElementAt(x).Value;
                    sg.RemoveAll(s => s.conn == conn);
                }
                Transactions.RemoveAll(t => t.Conn == conn);
            }
        }

        /// <summary>
        /// Handles ObjClear from a peer. Only the subscriptions and transactions of that one remote
        /// object on that connection are dropped; the connection itself stays open.
        /// </summary>
        private void ClearRemoteObjConn(IFConn conn, UInt32 srcid)
        {
            for (int x = 0; x < Objs.Keys.Count(); x++)
            {
                List<Sense> sg = Objs.ElementAt(x).Value;
                sg.RemoveAll(s => s.conn == conn && s.objid == srcid);
            }
            Transactions.RemoveAll(t => t.Conn == conn && t.SrcObjID == srcid);
        }

        /// <summary>
        /// Thin lookup-and-forward helpers. An unknown destid is silently ignored, and GetValue
        /// then leaves value null, which callers treat as "no reply".
        /// </summary>
        void GetValue(IFConn from, UInt32 srcid, UInt32 destid, UInt16 memid,out byte [] value)
        {
            value = null;
            var item = Find(destid);
            if (item == null) return;
            item.GetValue(from, srcid, memid,out value);
        }
        void SetValue(IFConn from, UInt32 srcid, UInt32 destid, UInt16 memid, byte[] value)
        {
            var item = Find(destid);
            if (item == null) return;
            item.SetValue(from, srcid, memid, value);
        }
        void CallFunction(IFConn from, UInt32 srcid, UInt32 destid, UInt32 magic, UInt16 funcid, byte[] param)
        {
            var item = Find(destid);
            if (item == null) return;
            item.CallFunction(from, srcid, magic, funcid, param);
        }
        /// <summary>
        /// Adds or removes subscription bits for subscriber (from, srcid) on object destid. An
        /// unknown destid makes First throw, and the empty catch ignores the request.
        /// </summary>
        void Sense_Config(IFConn from, UInt32 srcid, UInt32 destid, UInt32 sense_mask ,SENSE_CONFIG action)
        {
            try
            {
                var _sg = (from obj in Objs
                           where obj.Key.ID == destid
                           select obj).First();
                var _sgt = _sg.Value.Find(s => s.conn == from && s.objid == srcid);
                if (_sgt == null)
                {
                    // REMOVE for a subscriber that has no entry is ignored rather than creating an
                    // empty one.
                    if (action == SENSE_CONFIG.ADD)
                    {
                        Sense s = new Sense { conn = from, objid = srcid, sense_mask = sense_mask };
                        _sg.Value.Add(s);
                    }
                }
                else
                {
                    if (action == SENSE_CONFIG.ADD)
                    {
                        _sgt.sense_mask |= sense_mask;
                    }
                    else
                    {
                        // Clears only the given bits. Mask 0x6 minus 0x2 leaves 0x4. An entry
                        // whose mask reaches 0 stays in the list and simply receives nothing.
                        _sgt.sense_mask &= (~sense_mask);
                    }
                }
            }
            catch { }
        }
        void PushObjInfo(IFConn from, UInt32 srcid, UInt32 destid, UInt16 infoid,byte [] infodata)
        {
            var item = Find(destid);
            if (item == null) return;
            item.PushInfo(from, srcid, infoid, infodata);

        }
        void PushGetValue(IFConn from, UInt32 srcid, UInt32 destid, UInt16 infoid, byte[] infodata)
        {
            var item = Find(destid);
            if (item == null) return;
            item.PushGetValue(from, srcid, infoid, infodata);
        }
        void PushCallFunction(IFConn from, UInt32 srcid, UInt32 destid, UInt32 magic, UInt16 infoid, byte[] infodata, object AsyncDelegate, object AsyncState)
        {
            var item = Find(destid);
            if (item == null) return;
            item.PushCallFunction(from, srcid, magic, infoid, infodata, AsyncDelegate, AsyncState);
        }
        void PushCallFunctionBigSizeStatus(IFConn from, UInt32 srcid, UInt32 destid, UInt32 magic, UInt16 infoid, int total_size, int download_size, object AsyncState)
        {
            var item = Find(destid);
            if (item == null) return;
            item.PushCallFunctionBigSizeStatus(from, srcid, magic, infoid, total_size, download_size, AsyncState);
        }
        /// <summary>
        /// Gives the destination object the first chance at a packet through ProcessEx. A return of
        /// 0 means it was handled. A missing object returns -1, so the packet falls through to the
        /// built-in switch.
        /// </summary>
        int Process(IFConn from,UInt32 srcid, UInt32 destid,UInt32 magic, UInt16 info_no, byte [] infodata, out byte [] retdata)
        {
            retdata = null;
            var item = Find(destid);
            if (item == null) return -1;
            return item.ProcessEx(from, srcid, magic, info_no, infodata, out retdata);
        }


        /// <summary>
        /// Entry point for packets arriving on outgoing connections. A packet that fails to parse,
        /// or a push whose body fails to parse, returns false.
        /// </summary>
        private bool ParsePacketInClient(byte[] packet, IFConn conn)
        {
            Pack_Proto p = new Pack_Proto();

            if (!p.TryParse(packet))
                return false;
            if (logger.IsDebugEnabled)
            {
                logger.Debug("(C) ParsePacketInClient " + Environment.NewLine + Pack_ProtoToString(p));
            }
            // TranID is set before dispatch so the handlers called below can read which magic the
            // current packet carries.
            conn.TranID = p.magic;
            byte[] retbuf;
            if (Process(conn, p.srcid, p.destid, p.magic, p.info, p.buf, out retbuf) == 0)
            {
                if (retbuf != null)
                {
                    // A ProcessEx reply goes back with the ids reversed and the same magic and
                    // info number, so the requester sees it as a response to its own packet.
                    SendMessageEx(conn, p.srcid, p.destid, p.magic, p.info, retbuf);
                }
                return true;
            }
            switch (p.info)
            {
                case FuncInfoProtocol.PushObjInfo:
                    Pack_GetSetPushCall pgspc_poi = new Pack_GetSetPushCall();
                    if (!pgspc_poi.TryParse(p.buf)) return false;
                    PushObjInfo(conn, p.srcid, p.destid, pgspc_poi.infoid, pgspc_poi.infodata);
                    break;
                case FuncInfoProtocol.PushGetValue:
                    Pack_GetSetPushCall pgspc_pgv = new Pack_GetSetPushCall();
                    if (!pgspc_pgv.TryParse(p.buf)) return false;
                    PushGetValue(conn, p.srcid, p.destid, pgspc_pgv.infoid, pgspc_pgv.infodata);
                    break;
                case FuncInfoProtocol.PushCallFunction:
                    Pack_GetSetPushCall pgspc_pcf = new Pack_GetSetPushCall();
                    if (!pgspc_pcf.TryParse(p.buf)) return false;
                    // Finding a transaction by magic and connection recovers the callback
                    // CallFunctionEx stored. Removing it means a duplicate reply is delivered
                    // without callback data.
                    var _trans = from t in Transactions
                                 where t.Magic == p.magic && t.Conn == conn
                                 select t;
                    if (_trans.Count() > 0)
                    {
                        var _tran = _trans.First();
                        Transactions.Remove(_tran);
                        PushCallFunction(conn, p.srcid, p.destid, p.magic, pgspc_pcf.infoid, pgspc_pcf.infodata, _tran.AsyncDelegate, _tran.AsyncState);
                    }
                    else
                    {
                        PushCallFunction(conn, p.srcid, p.destid, p.magic, pgspc_pcf.infoid, pgspc_pcf.infodata, null, null);
                    }
                    break;
                // The peer wants the next chunk of a big payload this side is sending.
                case FuncInfoProtocol.Receive_Bigsize_Next:
                    SendBigSize(conn, p.srcid, p.destid, p.magic);
                    break;

                // The peer is sending a chunk of a big reply to this side.
                case FuncInfoProtocol.SetBigSize:
                    ReciveBigSizeInClient(conn, p);
                    break;
                case FuncInfoProtocol.ChangeNameNotify:
                    break;
            }
            return true;
        }
        /// <summary>
        /// Entry point for packets arriving through the listener, and for local loopback packets
        /// from SendMessageEx. Unlike the client parser, a malformed get, set or call body throws
        /// instead of returning false.
        /// </summary>
        private bool ParsePacketInServer(byte[] packet, IFConn conn)
        {
            Pack_Proto p = new Pack_Proto();

            if (!p.TryParse(packet))
                return false;
            conn.TranID = p.magic;
            byte[] retbuf;
            if (Process(conn, p.srcid, p.destid, p.magic, p.info, p.buf, out retbuf) == 0)
            {
                if (retbuf != null)
                {
                    SendMessageEx(conn, p.srcid, p.destid, p.magic, p.info, retbuf);
                }
                return true;
            }

            switch (p.info)
            {
                case FuncInfoProtocol.SetValue:
                    Pack_GetSetPushCall pgspc_sv = new Pack_GetSetPushCall();
                    if (!pgspc_sv.TryParse(p.buf))
                        throw new Exception("解析 SetValue 出错");
                    SetValue(conn, p.srcid, p.destid, pgspc_sv.infoid, pgspc_sv.infodata);
                    break;
                case FuncInfoProtocol.GetValue:
                    Pack_GetSetPushCall pgspc_gv = new Pack_GetSetPushCall();
                    if (!pgspc_gv.TryParse(p.buf))
                        throw new Exception("解析 GetValue 出错");
                    byte [] _retvalue;
                    GetValue(conn, p.srcid, p.destid, pgspc_gv.infoid,out _retvalue);
                    if (_retvalue != null)
                    {
                        // The value goes back as PushGetValue with the ids reversed and the
                        // request's magic. PushAny switches to the chunked transfer if the value
                        // is large.
                        PushAny(conn, p.srcid, p.destid, p.magic, FuncInfoProtocol.PushGetValue, pgspc_gv.infoid, _retvalue);
                    }
                    break;

                case FuncInfoProtocol.CallFunction:
                    Pack_GetSetPushCall pgspc_cf = new Pack_GetSetPushCall();
                    if (!pgspc_cf.TryParse(p.buf))
                        throw new Exception("解析 CallFunction 出错");
                    CallFunction(conn, p.srcid, p.destid, p.magic, pgspc_cf.infoid, pgspc_cf.infodata);
                    break;
                case FuncInfoProtocol.SenseConfig:
                    SENSE_CONFIG _sense;
                    // Uses the layout SenseConfigEx writes: byte 0 chooses the action (0 is ADD,
                    // anything else REMOVE) and bytes 1 to 4 hold the mask.
                    if (p.buf[0] == 0)
                        _sense = SENSE_CONFIG.ADD;
                    else
                        _sense = SENSE_CONFIG.REMOVE;
                    UInt32 _sensed = BitConverter.ToUInt32(p.buf,1);
                    Sense_Config(conn, p.srcid, p.destid, _sensed, _sense);
                    break;
                // A remote object has been removed on the other side, so its subscriptions and
                // transactions here are dropped.
                case FuncInfoProtocol.ObjClear:
                    ClearRemoteObjConn(conn, p.srcid);
                    break;
                case FuncInfoProtocol.SetBigSize:
                    ReciveBigSizeInServer(conn, p);
                    break;
                case FuncInfoProtocol.Receive_Bigsize_Next:
                    SendBigSize(conn, p.srcid, p.destid, p.magic);
                    break;
                
                // These info numbers are accepted and ignored when ProcessEx has not already
                // handled them.
                case FuncInfoProtocol.ProcessSuccessfull:
                    break;
                case FuncInfoProtocol.ChangeNameRequest:
                    break;
            }
            return true;
        }
  
    }
}
