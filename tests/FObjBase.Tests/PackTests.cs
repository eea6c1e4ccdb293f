/*
 * Each layout refuses input one byte shorter than its header (13, 1 and 11 bytes), and a chunk is
 * refused when it ends past size (8 + 4 > 10) or starts before zero.
 */
using Xunit;

namespace FObjBase.Tests
{
    public class PackTests
    {
        [Fact]
        public void TryParseRefusesShortOrInconsistentData()
        {
            Assert.False(new Pack_Proto().TryParse(new byte[13]));
            Assert.False(new Pack_GetSetPushCall().TryParse(new byte[1]));
            Assert.False(new Pack_BigSize().TryParse(new byte[11]));
            var beyondSize = new Pack_BigSize { size = 10, position = 8, buf = new byte[4] }.ToBytes();
            Assert.False(new Pack_BigSize().TryParse(beyondSize));
            var beforeStart = new Pack_BigSize { size = 16, position = -4, buf = new byte[4] }.ToBytes();
            Assert.False(new Pack_BigSize().TryParse(beforeStart));
        }
    }
}
