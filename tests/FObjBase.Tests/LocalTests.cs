/*
 * Checks the in-process path, where two objects of one FObjSys talk through an FConnLocal. Every
 * assertion follows the calls with no waiting, so the tests expect each request and its answer to
 * be delivered before the call returns.
 */
using System;
using System.Linq;
using Xunit;

namespace FObjBase.Tests
{
    /// <summary>
    /// Two objects of one FObjSys through an FConnLocal
    /// </summary>
    public class LocalTests
    {
        readonly FObjSys sys = new FObjSys();
        readonly FConnLocal local = new FConnLocal();
        readonly TestObj a, b;

        public LocalTests()
        {
            a = new TestObj(sys);
            b = new TestObj(sys);
        }

        [Fact]
        public void GetSetAndCall()
        {
            b.Value = new byte[] { 1 };
            // b is the destination and a the source, so b's Value is answered to a, and the call
            // to b is echoed back to a with its state.
            sys.GetValueEx(local, b.ID, a.ID, 2);
            sys.SetValueEx(local, b.ID, a.ID, 3, new byte[] { 2 });
            sys.CallFunctionEx(local, b.ID, a.ID, 4, new byte[] { 3 }, null, "state");
            Assert.Equal(((UInt16)2, "01"), a.Got.Single());
            Assert.Equal(((UInt16)3, "02"), b.Sets.Single());
            Assert.Equal(((UInt16)4, "03", (object)null, (object)"state"), a.Calls.Single());
        }

        [Fact]
        public void SenseRemoveAndObjRemove()
        {
            // Bit 3 selects member 3. Of the four pushes only the first reaches a: member 4 is
            // outside the mask, the sense was removed before the third, and removing and re-adding
            // a drops the sense added again.
            sys.SenseConfigEx(local, b.ID, a.ID, 1u << 3, SENSE_CONFIG.ADD);
            sys.PushObjInfoEx(b, 3, new byte[] { 1 });
            sys.PushObjInfoEx(b, 4, new byte[] { 2 });
            sys.SenseConfigEx(local, b.ID, a.ID, 1u << 3, SENSE_CONFIG.REMOVE);
            sys.PushObjInfoEx(b, 3, new byte[] { 3 });
            sys.SenseConfigEx(local, b.ID, a.ID, 1u << 3, SENSE_CONFIG.ADD);
            sys.ObjRemove(a, local);
            sys.ObjAdd(a);
            sys.PushObjInfoEx(b, 3, new byte[] { 4 });
            Assert.Equal(((UInt16)3, "01"), a.Infos.Single());
        }

        [Fact]
        public void SendMessageIsAnsweredByProcessEx()
        {
            b.Reply = new byte[] { 5 };
            // b's ProcessEx gets 06, and its Reply 05 comes back to a's ProcessEx.
            sys.SendMessageEx(local, b.ID, a.ID, 1, TestObj.Custom, new byte[] { 6 });
            Assert.Equal("06", b.Processed.Single());
            Assert.Equal("05", a.Processed.Single());
        }
    }
}
