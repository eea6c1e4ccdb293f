/*
 * Stands for a connection between objects of one object system; it always reports connected and
 * only stores the TranID.
 */
using System;

namespace FObjBase
{
    /// <summary>
    /// 同一个对象系统内，对象之间的连接，总是连着的
    /// </summary>
    public class FConnLocal : IFConn
    {
        public bool IsConnected
        {
            get { return true; }
        }
        public UInt32 TranID { get; set; }
    }
}
