/*
 * Captures raw IPv4 packets on one local address and raises an event for each packet that passes a
 * length check. CreateAndBindSocket opens a raw socket, binds it and issues the capture control
 * code. Run starts one asynchronous receive. Its callback checks KeepRunning, validates and
 * publishes the packet, then calls Run again, which forms a receive loop. Clearing KeepRunning
 * ends the loop at the next completed receive, which then calls Shutdown.
 */
using System;
using System.Net;
using System.Net.Sockets;

namespace NetworkSpeedMoniter {
    public class Monitor {
        #region 整体的变量定义

        /// <summary>
        /// Read in every receive callback, so it must be set true before Run; otherwise the first
        /// completed receive shuts the socket down.
        /// </summary>
        public bool KeepRunning;

        private const int SIO_RCVALL = -1744830463; //这个是定义为WSAIoctl后的指令;

        #endregion 整体的变量定义

        #region Monitor的构造函数

        public Monitor() {
            len_receive_buf = 4096;
            receive_buf_bytes = new byte[len_receive_buf];
        }

        #endregion Monitor的构造函数

        #region 事件定义

        /// <summary>
        /// Raised from the receive callback, so handlers run on the thread that completes the
        /// receive rather than on the caller of Run.
        /// </summary>
        public event PacketArrivedEventHandler PacketArrival;

        #endregion 事件定义

        #region 内部变量定义

        private static int len_receive_buf; //接收的数据包的长度
        private byte[] receive_buf_bytes; //存储接收到的数据包
        private Socket socket; //套接字
        /// <summary>
        /// Stops CreateAndBindSocket from opening a second socket; Shutdown resets it so the next
        /// call builds a new one.
        /// </summary>
        private bool socketUsable; //套接字是否可用

        #endregion 内部变量定义

        #region 建立Monitor套接字对象

        public void CreateAndBindSocket(string IP) {
            if (!socketUsable) {
                // A raw IP socket returns whole datagrams, so Receive parses each buffer from its
                // IP header at offset 0.
                socket = new Socket(AddressFamily.InterNetwork, SocketType.Raw, ProtocolType.IP);
                try {
                    socket.Blocking = false;
                    // Port 0 because raw sockets have no ports; the address selects the interface.
                    // A malformed IP string throws, and the catch closes the socket and rethrows.
                    socket.Bind(new IPEndPoint(IPAddress.Parse(IP), 0));
                    SetSocketOption();
                }
                catch {
                    //绑定或设置失败：关闭套接字，下次调用重新建立
                    socket.Close();
                    throw;
                }
                // Set only after bind and options succeed, so a failed call leaves it false and a
                // later call retries.
                socketUsable = true;
            }
        }

        #endregion 建立Monitor套接字对象

        #region 开始监听

        public void Run() {
            try {
                // Only one receive is outstanding at a time, because the next one is started from
                // the callback.
                socket.BeginReceive(receive_buf_bytes, 0, len_receive_buf, SocketFlags.None, CallReceive, this);
            }
            catch (ObjectDisposedException) {
                //回调处理数据包时套接字已被Shutdown关闭
            }
        }

        #endregion 开始监听

        #region 异步监听的回调函数

        private void CallReceive(IAsyncResult ar) {
            // Stays 0 when a transient socket error is swallowed; Receive then drops it since 0 <
            // 20, and the loop still re-arms.
            int nReceived = 0;
            try {
                //读取缓冲区能够读取的字节数为nReceived
                nReceived = socket.EndReceive(ar);
            }
            catch (SocketException e) when (e.SocketErrorCode != SocketError.OperationAborted) {
                //暂时的套接字错误：丢弃此包，继续监听
            }
            catch {
                //套接字已被Shutdown关闭
                return;
            }
            if(KeepRunning) {
                Receive(receive_buf_bytes, nReceived);
                // Re-arming only after Receive returns means handlers finish before the shared
                // buffer is overwritten by the next packet.
                Run();
            }
            else {
                Shutdown();
            }
        }

        #endregion 异步监听的回调函数

        #region 设置套接字属性

        private void SetSocketOption() {
            //设置该原始套接字收发的数据包含IP报头
            socket.SetSocketOption(SocketOptionLevel.IP, SocketOptionName.HeaderIncluded, 1);
            //启动接受包操作
            byte[] dwIn = new byte[] { 1, 0, 0, 0 };
            byte[] dwOut = new byte[] { 0, 0, 0, 0 };
            socket.IOControl(SIO_RCVALL, dwIn, dwOut);
        }

        #endregion 设置套接字属性

        #region 套接字收到数据包的事件

        private void Receive(byte[] buf, int len) {
            //忽略长度字段与实际接收数据不符的数据包
            if (buf == null || len < 20 || len > buf.Length) {
                return;
            }
            // The low nibble of byte 0 counts 32-bit words: 0x45 gives 5 * 4 = 20 bytes.
            int headerLength = (buf[0] & 0x0F) * 4;
            // Bytes 2 and 3 form the big-endian total length, e.g. 0x00, 0x3C gives 60.
            int packageLength = buf[2] * 256 + buf[3];
            // The packet must fit inside what was received and carry at least 4 payload bytes,
            // because SetArgs reads those bytes as the port fields.
            if (headerLength < 20 || packageLength < headerLength + 4 || packageLength > len) {
                return;
            }
            PacketArrivedEventArgs pe = new PacketArrivedEventArgs();
            pe.SetArgs(buf);
            OnPacketArrival(pe);
        }

        #endregion 套接字收到数据包的事件

        #region 关闭Monitor实例维持的套接字

        public void Shutdown() {
            if(socket != null) {
                // Clearing socketUsable afterwards lets CreateAndBindSocket build a fresh socket.
                socket.Shutdown(SocketShutdown.Both);
                socket.Close();
                socketUsable = false;
            }
        }

        #endregion 关闭Monitor实例维持的套接字

        #region 引发PacketArrival事件

        public delegate void PacketArrivedEventHandler(object sender, PacketArrivedEventArgs args);
        public void OnPacketArrival(PacketArrivedEventArgs e) {
            if(PacketArrival != null) {
                PacketArrival(this, e);
            }
        }

        #endregion 引发PacketArrival事件
    }
}
