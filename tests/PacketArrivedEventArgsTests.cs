/*
 * Feeds hand-built IPv4 packets to PacketArrivedEventArgs.SetArgs and checks the parsed version,
 * header lengths, addresses, ports, lengths and content, the names given to several protocol
 * numbers, and that a null buffer leaves the fields at their defaults.
 */
using Xunit;

namespace NetworkSpeedMoniter.Tests {
    public class PacketArrivedEventArgsTests {
        //构造一个IPv4数据包：20字节IP头，之后是协议报头与数据，放在Monitor那样的4096字节缓冲区里
        private static byte[] BuildPacket(byte protocol, int payloadLength) {
            byte[] buf = new byte[4096];
            int total = 20 + payloadLength;
            // 0x45 puts version 4 in the high nibble and a header length of 5 four-byte words (20
            // bytes) in the low nibble.
            buf[0] = 0x45;
            // The total length is big-endian, so for 44 byte 2 is 0 and byte 3 is 44.
            buf[2] = (byte)(total >> 8);
            buf[3] = (byte)total;
            buf[8] = 64;
            buf[9] = protocol;
            new byte[] { 192, 168, 1, 10 }.CopyTo(buf, 12);
            new byte[] { 10, 0, 0, 255 }.CopyTo(buf, 16);
            buf[20] = 0x1F; buf[21] = 0x90; //源端口8080
            buf[22] = 0x00; buf[23] = 0x50; //目的端口80
            // This is byte 12 of the TCP header, and its high nibble 5 times 4 gives 20.
            buf[32] = 0x50; //TCP报头长度20
            buf[total] = 0xFF; //IP总长之外的字节不属于此包
            return buf;
        }

        [Fact]
        public void SetArgsParsesTcpPacketInLargerBuffer() {
            PacketArrivedEventArgs e = new PacketArrivedEventArgs();
            e.SetArgs(BuildPacket(6, 24));

            Assert.Equal("4", e.IPVersion);
            Assert.Equal(20, e.IPHeaderLength);
            Assert.Equal("TCP", e.Protocol);
            Assert.Equal("192.168.1.10", e.OriginationIPAddress);
            Assert.Equal("10.0.0.255", e.DestinationIPAddress);
            Assert.Equal("8080", e.OriginationPort);
            Assert.Equal("80", e.DestinationPort);
            Assert.Equal(44, e.PackageLength);
            // Both lengths count only what follows the IP header: 44 - 20 = 24. The content length
            // 24 * 3 - 1 = 71 fits 24 bytes at three characters each, less one, so the 0xFF byte
            // past the total length is left out.
            Assert.Equal(24, e.MessageLength);
            Assert.Equal(20, e.TCPHeaderLength);
            Assert.Equal(24 * 3 - 1, e.MessageContent.Length);
        }

        [Theory]
        [InlineData(1, "ICMP")]
        [InlineData(2, "IGMP")]
        [InlineData(17, "UDP")]
        [InlineData(47, "OTHER")]
        public void SetArgsNamesProtocol(byte protocol, string name) {
            PacketArrivedEventArgs e = new PacketArrivedEventArgs();
            e.SetArgs(BuildPacket(protocol, 8));
            // Numbers 1, 2 and 17 get names, and any other number, here 47, gives OTHER.
            Assert.Equal(name, e.Protocol);
        }

        [Fact]
        public void SetArgsLeavesFieldsUnsetForNullBuffer() {
            PacketArrivedEventArgs e = new PacketArrivedEventArgs();
            // SetArgs must not throw on null, and Protocol stays null and PackageLength 0.
            e.SetArgs(null);
            Assert.Null(e.Protocol);
            Assert.Equal(0, e.PackageLength);
        }
    }
}
