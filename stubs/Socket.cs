//替身：代替Windows的接收全部数据包的原始套接字（SIO_RCVALL）。
//它转交给Linux的数据包套接字，监听所有网卡上到达的IPv4数据包（IP报头在前），需要root权限。
using System;
using System.Net;
using System.Net.Sockets;

namespace NetworkSpeedMoniter {
    internal class Socket {
        private readonly System.Net.Sockets.Socket packetSocket; //Linux的数据包套接字

        public Socket(AddressFamily addressFamily, SocketType socketType, ProtocolType protocolType) {
            // All three arguments are ignored here, unlike .NET's Socket, which creates a socket
            // of the given address family, socket type and protocol.
            packetSocket = new System.Net.Sockets.Socket(AddressFamily.Packet, SocketType.Dgram, (ProtocolType)IPAddress.HostToNetworkOrder((short)0x0800));
        }

        public bool Blocking { set { packetSocket.Blocking = value; } }

        //数据包套接字已接收所有网卡的数据包，以下几项无事可做
        public void Bind(EndPoint localEP) {
        }

        public void SetSocketOption(SocketOptionLevel optionLevel, SocketOptionName optionName, int optionValue) {
        }

        public int IOControl(int ioControlCode, byte[] optionInValue, byte[] optionOutValue) {
            return 0;
        }

        public void Shutdown(SocketShutdown how) {
        }

        public IAsyncResult BeginReceive(byte[] buffer, int offset, int size, SocketFlags socketFlags, AsyncCallback callback, object state) {
            return packetSocket.BeginReceive(buffer, offset, size, socketFlags, callback, state);
        }

        public int EndReceive(IAsyncResult asyncResult) {
            return packetSocket.EndReceive(asyncResult);
        }

        public void Close() {
            packetSocket.Close();
        }
    }
}
