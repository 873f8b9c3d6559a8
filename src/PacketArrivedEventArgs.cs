/*
 * Turns one raw IPv4 packet into display strings. It hex-formats the buffer with
 * BitConverter.ToString and cuts fields out of that text by character position. Each byte takes
 * three characters, two hex digits and a dash, so byte i starts at index 3i; every Substring
 * offset follows that rule. SetArgs fills the IP fields for every packet but the port fields only
 * for TCP and UDP. getIPAddress turns a dash-separated group of four hex bytes into dotted
 * decimal.
 */
using System;

namespace NetworkSpeedMoniter {
    public class PacketArrivedEventArgs : EventArgs {
        private int m_IPHeaderLength; //IP报头的长度
        private string m_IPHeaderContent; //IP报头内容
        private string m_IPVersion; //IP的版本号。版本号为4说明IP头都是32位
        private string m_Protocol; //协议类型
        private string m_OriginationIPAddress; //来源节点的IP地址
        private string m_DestinationIPAddress; //目的节点的IP地址
        private int m_TCPHeaderLength; //TCP报头的长度
        private string m_TCPHeaderContent; //TCP报头内容
        private string m_OriginationPort; //源端口号
        private string m_DestinationPort; //目的端口号
        private int m_PackageLength; //数据包长度
        private int m_MessageLength; //消息长度
        private string m_MessageContent; //消息内容
        public int IPHeaderLength { get { return m_IPHeaderLength; } set { m_IPHeaderLength = value; } }
        public string IPHeaderContent { get { return m_IPHeaderContent; } set { m_IPHeaderContent = value; } }
        public string IPVersion { get { return m_IPVersion; } set { m_IPVersion = value; } }
        public string Protocol { get { return m_Protocol; } set { m_Protocol = value; } }
        public string OriginationIPAddress { get { return m_OriginationIPAddress; } set { m_OriginationIPAddress = value; } }
        public string DestinationIPAddress { get { return m_DestinationIPAddress; } set { m_DestinationIPAddress = value; } }
        public int TCPHeaderLength { get { return m_TCPHeaderLength; } set { m_TCPHeaderLength = value; } }
        public string TCPHeaderContent { get { return m_TCPHeaderContent; } set { m_TCPHeaderContent = value; } }
        public string OriginationPort { get { return m_OriginationPort; } set { m_OriginationPort = value; } }
        public string DestinationPort { get { return m_DestinationPort; } set { m_DestinationPort = value; } }
        public int PackageLength { get { return m_PackageLength; } set { m_PackageLength = value; } }
        public int MessageLength { get { return m_MessageLength; } set { m_MessageLength = value; } }
        public string MessageContent { get { return m_MessageContent; } set { m_MessageContent = value; } }

        public void SetArgs(byte[] buf) {
            if(buf == null) {
                return;
            }
            string strInfo = BitConverter.ToString(buf);
            // Indexes 6 and 9 are bytes 2 and 3, the total length; "00" and "3C" give 0*256+60 =
            // 60.
            m_PackageLength = Convert.ToInt32(strInfo.Substring(6 , 2), 16) * 16 * 16 + Convert.ToInt32(strInfo.Substring(9 , 2), 16);
            // Drops the unused tail of the buffer: 60 bytes span 60*3-1 = 179 characters with no
            // trailing dash. Monitor.Receive keeps the length within the buffer, so this cut stays
            // in range.
            string strPackage = strInfo.Substring(0 , m_PackageLength * 3 - 1);
            //IPHeaderLength
            m_IPHeaderLength = Convert.ToInt32(strPackage.Substring(1 , 1), 16) * 4;
            //IPHeaderContent
            m_IPHeaderContent = strPackage.Substring(0 , m_IPHeaderLength * 3 - 1);
            //IPVersion
            m_IPVersion = m_IPHeaderContent.Substring(0 , 1);
            //Protocol
            string protocol = m_IPHeaderContent.Substring(27 , 2);
            // Index 27 is byte 9, the protocol number. Earlier, index 1 is the low nibble of byte
            // 0, which gives the header length, and index 0 is its high nibble, the version.
            switch(protocol) {
                case "01": m_Protocol = "ICMP"; break;
                case "02": m_Protocol = "IGMP"; break;
                case "06": m_Protocol = "TCP"; break;
                // Codes are hexadecimal text, so "11" is protocol 17.
                case "11": m_Protocol = "UDP"; break;
                default: m_Protocol = "OTHER"; break;
            }
            //OriginationIPAddress
            string originationIPAddress = m_IPHeaderContent.Substring(36 , 11);
            // Index 36 is byte 12, and 11 characters cover bytes 12 to 15; "C0-A8-01-02" becomes
            // 192.168.1.2.
            m_OriginationIPAddress = getIPAddress(originationIPAddress);
            //DestinationIPAddress
            string destinationIPAddress = m_IPHeaderContent.Substring(48 , 11);
            // Index 48 is byte 16, so this covers bytes 16 to 19.
            m_DestinationIPAddress = getIPAddress(destinationIPAddress);
            //MessageLength
            m_MessageLength = m_PackageLength - m_IPHeaderLength;
            //MessageContent
            m_MessageContent = strPackage.Substring(m_IPHeaderLength * 3);
            //只有TCP和UDP有端口
            if(m_Protocol != "TCP" && m_Protocol != "UDP") {
                // MessageContent starts just past the header's last dash, at the first payload
                // byte. ICMP, IGMP and other protocols return here, leaving the TCP and port
                // strings null and TCPHeaderLength 0.
                return;
            }
            //TCPHeaderLength
            if(m_Protocol == "TCP") {
                try {
                    // Index 36 is TCP byte 12, and its high nibble is the data offset in words, so
                    // "50" gives 20 bytes. If the header claims more than the captured text,
                    // Substring throws. The empty catch then leaves TCPHeaderContent unset, while
                    // TCPHeaderLength may keep the value just read.
                    m_TCPHeaderLength = Convert.ToInt32(m_MessageContent.Substring(36 , 1), 16) * 4;
                    m_TCPHeaderContent = m_MessageContent.Substring(0 , m_TCPHeaderLength * 3 - 1);
                }
                catch {
                }
            }
            //OriginationPort
            var originationPort = Convert.ToUInt32(m_MessageContent.Substring(0 , 2) , 16) * 16u * 16u + Convert.ToUInt32(m_MessageContent.Substring(3 , 2) , 16);
            // Ports are the first two big-endian 16-bit words of the payload: "01-BB" gives
            // 1*256+187 = 443. The minimum of 4 payload bytes checked in Monitor.Receive keeps
            // these substrings in range.
            m_OriginationPort = originationPort.ToString();
            //DestinationPort
            var destinationPort = Convert.ToUInt32(m_MessageContent.Substring(6 , 2), 16) * 16u * 16u + Convert.ToUInt32(m_MessageContent.Substring(9 , 2), 16);
            m_DestinationPort = destinationPort.ToString();
        }

        //解析发送地址与接收地址
        private string getIPAddress(string ipAddress) {
            // Null gives an empty string; otherwise each hex pair becomes a decimal number
            // followed by a dot.
            if(ipAddress == null) {
                return string.Empty;
            }
            string[] str = ipAddress.Split(new char[] { '-' });
            string strReturn = string.Empty;
            foreach(var m in str) {
                strReturn += Convert.ToInt32(m , 16).ToString();
                strReturn += ".";
            }
            // Removes the trailing dot the loop leaves after the last number.
            return strReturn.Substring(0 , strReturn.Length - 1);
        }
    }
}
