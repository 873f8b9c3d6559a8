/*
 * Lists this machine's IPv4 addresses, then reports each packet arriving at one of them as
 * protocol, source, destination and length until Enter is pressed. The address is the first
 * argument, or else the first IPv4 address found. The Monitor gets its handler and KeepRunning
 * before its socket is created and Run is called, and KeepRunning is cleared before Shutdown.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;

namespace NetworkSpeedMoniter {
    public class Program {
        public static void Main(string[] args) {
            //列出本机的IPv4地址
            List<HostInfo> hosts = new List<HostInfo>();
            string hostName = Dns.GetHostName();
            foreach (IPAddress address in Dns.GetHostAddresses(hostName)) {
                if (address.AddressFamily == AddressFamily.InterNetwork) {
                    HostInfo host = new HostInfo(hostName, address.ToString());
                    hosts.Add(host);
                    Console.WriteLine(host.hostName + " " + host.hostIP);
                }
            }
            //要监听的IP
            string ip = args.Length > 0 ? args[0] : hosts[0].hostIP;

            Monitor monitor = new Monitor();
            monitor.PacketArrival += (sender, e) => {
                // PackageLength is the whole IP packet with its header, as the tests expect: 31
                // for a UDP datagram carrying 3 bytes.
                Console.WriteLine(e.Protocol + " " + e.OriginationIPAddress + ":" + e.OriginationPort + " -> "
                    + e.DestinationIPAddress + ":" + e.DestinationPort + " " + e.PackageLength);
            };
            monitor.KeepRunning = true;
            monitor.CreateAndBindSocket(ip);
            monitor.Run();

            //按回车键结束
            Console.ReadLine();
            monitor.KeepRunning = false;
            monitor.Shutdown();
        }
    }
}
