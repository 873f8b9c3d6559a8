/*
 * Pairs a host's name with its IP address as two public strings, both set by the constructor.
 */
namespace NetworkSpeedMoniter {
    public struct HostInfo {
        /// <summary>
        /// 主机名
        /// </summary>
        public string hostName;

        /// <summary>
        /// 主机IP
        /// </summary>
        public string hostIP;

        public HostInfo(string hostName , string hostIP) {
            this.hostName = hostName;
            this.hostIP = hostIP;
        }
    }
}
