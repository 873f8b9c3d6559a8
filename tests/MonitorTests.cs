using System;
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;
using Xunit;

namespace NetworkSpeedMoniter.Tests {
    public class MonitorTests {
        [Fact]
        public async Task MonitorRaisesUdpPacketAndDropsShortOne() {
            ConcurrentQueue<PacketArrivedEventArgs> raised = new ConcurrentQueue<PacketArrivedEventArgs>();
            TaskCompletionSource<PacketArrivedEventArgs> udp = new TaskCompletionSource<PacketArrivedEventArgs>();
            byte[] payload = new byte[] { 1, 2, 3 };
            using Socket receiver = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
            // Port 0 lets the system choose a free port, which is read back so the handler can
            // pick this datagram out from other loopback traffic.
            receiver.Bind(new IPEndPoint(IPAddress.Loopback, 0));
            string port = ((IPEndPoint)receiver.LocalEndPoint).Port.ToString();

            Monitor monitor = new Monitor();
            monitor.PacketArrival += (sender, e) => {
                raised.Enqueue(e);
                // The port is compared as a string because DestinationPort is one.
                if (e.DestinationPort == port) {
                    udp.TrySetResult(e);
                }
            };
            monitor.KeepRunning = true;
            monitor.CreateAndBindSocket("127.0.0.1");
            monitor.Run();
            try {
                //2字节的ICMP包：IP总长22，Monitor须丢弃
                using (Socket icmp = new Socket(AddressFamily.InterNetwork, SocketType.Raw, ProtocolType.Icmp)) {
                    icmp.SendTo(new byte[] { 8, 0 }, new IPEndPoint(IPAddress.Loopback, 0));
                }
                using (Socket sender = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp)) {
                    sender.SendTo(payload, receiver.LocalEndPoint);
                }
                // If no matching UDP event arrives within five seconds, WhenAny returns the delay
                // task and Assert.Same fails, while the finally block still stops the monitor.
                Assert.Same(udp.Task, await Task.WhenAny(udp.Task, Task.Delay(TimeSpan.FromSeconds(5))));
            }
            finally {
                monitor.KeepRunning = false;
                monitor.Shutdown();
            }
            PacketArrivedEventArgs e = await udp.Task;
            Assert.Equal("UDP", e.Protocol);
            Assert.Equal("127.0.0.1", e.OriginationIPAddress);
            Assert.Equal("127.0.0.1", e.DestinationIPAddress);
            // A 20-byte IP header, an 8-byte UDP header and the payload give 20 + 8 + 3 = 31, and
            // MessageLength leaves out only the IP header, giving 8 + 3 = 11.
            Assert.Equal(28 + payload.Length, e.PackageLength);
            Assert.Equal(8 + payload.Length, e.MessageLength);
            foreach (PacketArrivedEventArgs p in raised) {
                if (p == e) {
                    break;
                }
                Assert.False(p.PackageLength == 22 && p.OriginationIPAddress == "127.0.0.1");
            }
        }
    }
}
