using System;

namespace FObjBase
{
    /// <summary>
    /// 对象系统之间的连接
    /// </summary>
    public interface IFConn
    {
        bool IsConnected { get; }
        /// <summary>
        /// 最近收到的包的 magic
        /// </summary>
        UInt32 TranID { get; set; }
    }
}
