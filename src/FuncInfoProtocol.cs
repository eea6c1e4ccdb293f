/*
 * Info codes 1 to 13 for the messages objects exchange: get, set and call with their pushed
 * answers, pushed member info, sense configuration, object clearing, the big-size transfer steps,
 * a success reply, and name change request and notify.
 */
using System;

namespace FObjBase
{
    /// <summary>
    /// Pack_Proto.info 的消息代码
    /// </summary>
    public static class FuncInfoProtocol
    {
        public const UInt16 GetValue = 1;
        public const UInt16 SetValue = 2;
        public const UInt16 CallFunction = 3;
        public const UInt16 PushGetValue = 4;
        public const UInt16 PushObjInfo = 5;
        public const UInt16 PushCallFunction = 6;
        public const UInt16 SenseConfig = 7;
        public const UInt16 ObjClear = 8;
        public const UInt16 SetBigSize = 9;
        public const UInt16 Receive_Bigsize_Next = 10;
        public const UInt16 ProcessSuccessfull = 11;
        public const UInt16 ChangeNameRequest = 12;
        public const UInt16 ChangeNameNotify = 13;
    }
}
