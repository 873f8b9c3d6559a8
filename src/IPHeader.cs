/*
 * Describes the fixed 20-byte IPv4 header as a struct whose explicit field offsets match the byte
 * position of each header field, so the struct lines up with raw header bytes.
 */
using System.Runtime.InteropServices;

namespace NetworkSpeedMoniter
{
    [StructLayout(LayoutKind.Explicit)]
    public  struct IPHeader
    {
        /// <summary>
        /// Multi-byte fields keep the packet's network byte order, so on a little-endian host their
        /// raw values read as byte-swapped.
        /// </summary>
        [FieldOffset(0)]
        public byte ip_verlen; //4位（header length）和4位（version）
        [FieldOffset(1)]
        public byte ip_tos; //服务类型
        [FieldOffset(2)]
        public ushort ip_totallength; //16位为单位计算的总长（报头和数据包总长度）
        [FieldOffset(4)]
        public ushort ip_id; //The fragment identification
        [FieldOffset(6)]
        public ushort ip_offset; //13位的片偏移值，3位的控制标志
        [FieldOffset(8)]
        public byte ip_ttl; //存活时间
        [FieldOffset(9)]
        public byte ip_protocol; //具体协议类型：tcp，icmp，udp
        [FieldOffset(10)]
        public ushort ip_checksum; //16位的数据包校验值
        [FieldOffset(12)]
        public uint ip_srcaddr; //32位的发送地址
        [FieldOffset(16)]
        public uint ip_destaddr; //32位的目的地址
    }
}
