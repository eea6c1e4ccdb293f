/*
 * Declares an ADD/REMOVE action enum marked DataContract and a delegate that takes a packet plus
 * its connection and returns bool.
 */
using System;
using System.Net.Sockets;
using System.Runtime.Serialization;

namespace FObjBase
{
    [DataContract]
    public enum SENSE_CONFIG
    {
        ADD,
        REMOVE
    }
    public delegate Boolean ParsePacketHandler(Byte[] packet, IFConn conn);
}
