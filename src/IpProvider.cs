/*
 * Lists the IPv4 unicast addresses of up Ethernet and Wi-Fi interfaces and derives a directed
 * broadcast address for each one that has a mask. Both sequences are lazy and query the interfaces
 * again on every enumeration.
 */
namespace I_Base32
{
    using System.Collections.Generic;
    using System.Linq;
    using System.Net;
    using System.Net.NetworkInformation;
    using System.Net.Sockets;

    public static class IpProvider
    {
        public static IEnumerable<IPAddress> GetBroadcastAddresses()
        {
            foreach (var info in GetIpInfos())
            {
                // Addresses without an IPv4 mask yield no broadcast address.
                if ((info.Address != null) && (info.IPv4Mask != null))
                {
                    var ipAddressBytes = info.Address.GetAddressBytes();
                    var subnetMaskBytes = info.IPv4Mask.GetAddressBytes();
                    var broadcastAddress = new byte[4];

                    for (var i = 0; i < 4; i++)
                    {
                        broadcastAddress[i] = (byte)(ipAddressBytes[i] | (~subnetMaskBytes[i]));
                    }

                    yield return new IPAddress(broadcastAddress);
                }
            }
        }

        public static IEnumerable<UnicastIPAddressInformation> GetIpInfos()
        {
            var allLanCards = NetworkInterface.GetAllNetworkInterfaces().Where(a => a.OperationalStatus == OperationalStatus.Up && (a.NetworkInterfaceType == NetworkInterfaceType.Ethernet || a.NetworkInterfaceType == NetworkInterfaceType.Wireless80211));

            foreach (var curLan in allLanCards)
            {
                if ((curLan.NetworkInterfaceType == NetworkInterfaceType.Loopback) || (curLan.OperationalStatus != OperationalStatus.Up)) continue;
                // Only InterNetwork addresses pass, so IPv6 entries are dropped and the four-byte
                // loop above always gets four address bytes.
                foreach (var curAdr in curLan.GetIPProperties().UnicastAddresses.Where(a => a.Address?.AddressFamily == AddressFamily.InterNetwork))
                {
                    yield return curAdr;
                }
            }
        }
    }
}
