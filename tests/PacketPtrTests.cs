using Xunit;

namespace GarmeLor.Tests
{
    public class PacketPtrTests
    {
        [Fact]
        public void FullAndEmptyAcrossAWrap()
        {
            PacketPtr ptr = new PacketPtr();
            ptr.packet_length = 3;
            Assert.False(ptr.CanReadPacket());
            Assert.True(ptr.CanWritePacket());

            // Two slots of three fill the ring while the reader is still at slot 0.
            ptr.WriteNextPacket();
            ptr.WriteNextPacket();
            Assert.True(ptr.CanReadPacket());
            Assert.False(ptr.CanWritePacket());

            // The writer wraps to slot 0 and is full again, a lap ahead and just behind the reader.
            ptr.ReadNextPacket();
            Assert.True(ptr.CanWritePacket());
            ptr.WriteNextPacket();
            Assert.False(ptr.CanWritePacket());

            // The reader wraps too and finds the ring empty.
            ptr.ReadNextPacket();
            ptr.ReadNextPacket();
            Assert.False(ptr.CanReadPacket());
            Assert.True(ptr.CanWritePacket());
        }
    }
}
