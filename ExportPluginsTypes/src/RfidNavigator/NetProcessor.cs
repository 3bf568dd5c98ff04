/*
 * Static network helpers that resolve a host to an IPv4 address, check reachability with an ICMP
 * ping, and read a host's MAC address through the Windows SendARP call from iphlpapi.dll. GetMac
 * pings the host before resolving it and asking ARP, and every failure there comes back as null,
 * while GetIp lets DNS exceptions through.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Linq;
using System.Runtime.InteropServices;
using System.Net.NetworkInformation;

namespace RfidNavigator
{
    public class NetProcessor
    {
        [DllImport("iphlpapi.dll", ExactSpelling = true)]
        static extern int SendARP(uint DestIP, uint SrcIP, byte[] pMacAddr, ref uint PhyAddrLen);

        public static string GetIp(string hostNameOrAddress)
        {
            // Returns the first IPv4 entry in resolver order, or null when there is none, as for a
            // host with only IPv6 addresses.
            IPHostEntry hostEntry = Dns.GetHostEntry(hostNameOrAddress);
            if (hostEntry.AddressList.Length == 0)
                return null;
            foreach (IPAddress address in hostEntry.AddressList)
                if (address.AddressFamily == AddressFamily.InterNetwork)
                    return address.ToString();
            return null;
        }
        
        private static string GetMACAddressFromARP(string hostNameOrAddress)
        {
            // An unreachable host gives null without an ARP request; the ping waits up to 1000 ms.
            if (!IsHostAccessible(hostNameOrAddress))
                return null;

            try
            {
                IPAddress DestIP;
                if (!IPAddress.TryParse(hostNameOrAddress, out DestIP))
                {
                    IPHostEntry hostEntry = Dns.GetHostEntry(hostNameOrAddress);
                    // Only the first resolved address is tried, and it must be IPv4.
                    if (hostEntry.AddressList.Length == 0 || hostEntry.AddressList[0].AddressFamily != AddressFamily.InterNetwork)
                        return null;
                    DestIP = hostEntry.AddressList[0];
                }

                byte[] MacAddr = new byte[6];
                uint MacAddrLen = (uint)MacAddr.Length;

                // The four address bytes are read as the uint that SendARP takes, and a nonzero
                // result means failure.
                if (SendARP(BitConverter.ToUInt32(DestIP.GetAddressBytes(), 0), 0, MacAddr, ref MacAddrLen) != 0)
                    return null;

                StringBuilder macAddressString = new StringBuilder();
                for (int macBytePos = 0; macBytePos < MacAddr.Length; macBytePos++)
                {
                    if (macAddressString.Length > 0) macAddressString.Append(":");
                    // Each byte becomes two hex digits joined by colons, and the whole string is
                    // upper-cased at the end.
                    macAddressString.AppendFormat("{0:x2}", MacAddr[macBytePos]);
                }

                return macAddressString.ToString().ToUpper();

            }
            catch (Exception)
            {
                return null;
            }
        }        

        public static bool IsHostAccessible(string hostNameOrAddress)
        {
            // The timeout is 1000 ms, and any exception, such as one from an unresolvable name,
            // counts as unreachable.
            try
            {
                using (Ping p = new Ping())
                {
                    PingReply reply = p.Send(hostNameOrAddress, 1000);
                    return (reply.Status == IPStatus.Success);
                }
            }
            catch
            {
                return false;
            }
        }
        
        public static bool IsHostAccessible(string hostNameOrAddress, int time)
        {
            // Works like the overload above, with the timeout in milliseconds from the caller.
            try
            {
                using (Ping p = new Ping())
                {
                    PingReply reply = p.Send(hostNameOrAddress, time);
                    return (reply.Status == IPStatus.Success);
                }
            }
            catch
            {
                return false;
            }
        }

        public static string GetMac(string hostNameOrAddress)
        {
            return GetMACAddressFromARP(hostNameOrAddress);
        }
    }
}
