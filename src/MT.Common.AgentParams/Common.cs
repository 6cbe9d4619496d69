using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.NetworkInformation;
using System.Net.Sockets;

namespace MT.Common.AgentParams
{
    /// <summary>
    /// An IPv4 address of this machine and the MAC address of its interface.
    /// </summary>
    public class LocalIPInfo
    {
        public string IPAddress { get; set; }
        public string MACAddress { get; set; }
    }

    public static class Common
    {
        /// <summary>
        /// IPv4 addresses of the interfaces that are up, each with its MAC (hex digits, no separators).
        /// </summary>
        public static List<LocalIPInfo> GetIPList()
        {
            // Loopback is kept even when it is not Up. An interface with several IPv4 addresses
            // yields one entry per address, all with the same MAC.
            return (from nic in NetworkInterface.GetAllNetworkInterfaces()
                    where nic.OperationalStatus == OperationalStatus.Up || nic.NetworkInterfaceType == NetworkInterfaceType.Loopback
                    from ip in nic.GetIPProperties().UnicastAddresses
                    where ip.Address.AddressFamily == AddressFamily.InterNetwork
                    select new LocalIPInfo { IPAddress = ip.Address.ToString(), MACAddress = nic.GetPhysicalAddress().ToString() }).ToList();
        }

        /// <summary>
        /// CRC-16/CCITT-FALSE (polynomial 0x1021, initial value 0xFFFF) of length bytes from start.
        /// </summary>
        public static ushort CalcCRC16(byte[] data, int start, int length)
        {
            ushort crc = 0xFFFF;
            // Reads data[start] through data[start + length - 1]. A length of 0 returns 0xFFFF,
            // and a range past the array throws IndexOutOfRangeException.
            for (int i = start; i < start + length; i++)
            {
                // Each byte enters the high half and is processed most significant bit first: the
                // bytes "123456789" give 0x29B1.
                crc ^= (ushort)(data[i] << 8);
                for (int bit = 0; bit < 8; bit++)
                {
                    crc = (crc & 0x8000) != 0 ? (ushort)((crc << 1) ^ 0x1021) : (ushort)(crc << 1);
                }
            }
            return crc;
        }

        /// <summary>
        /// The scale's date: year as two digits after 2000, then month, day, hour, minute, second.
        /// </summary>
        public static DateTime GetDateTime(byte year, byte month, byte day, byte hour, byte minute, byte second)
        {
            // Month, day and time are not checked here; values out of range throw
            // ArgumentOutOfRangeException.
            return new DateTime(2000 + year, month, day, hour, minute, second);
        }
    }
}
