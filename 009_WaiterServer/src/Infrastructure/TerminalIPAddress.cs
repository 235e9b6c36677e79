/*
 * Collects the IPv4 addresses of the active wired and Wi-Fi network interfaces as strings, for
 * showing in a QR code.
 */
using System.Collections.Generic;
using System.Linq;
using System.Net.NetworkInformation;
using System.Net.Sockets;

namespace WaiterServer.Infrastructure
{
    public static class TerminalIPAddress
    {
        public static List<string> GetSupportedIPsForQr()
        {
            return GetSupportedIPsForQr(NetworkInterface.GetAllNetworkInterfaces());
        }

        public static List<string> GetSupportedIPsForQr(NetworkInterface[] networkInterfaces)
        {
            return networkInterfaces
                .Where(IsWifiOrEthernet)
                .Where(IsUp)
                .SelectMany(SelectIPv4)
                .ToList();
        }

        public static bool IsWifiOrEthernet(NetworkInterface n) => n.NetworkInterfaceType == NetworkInterfaceType.Ethernet || n.NetworkInterfaceType == NetworkInterfaceType.Wireless80211;
        public static bool IsUp(NetworkInterface networkInterface) => networkInterface.OperationalStatus == OperationalStatus.Up;

        public static IEnumerable<string> SelectIPv4(NetworkInterface n)
        {
            return n.GetIPProperties().UnicastAddresses
                .Select(ip => ip.Address)
                .Where(ip => ip.AddressFamily == AddressFamily.InterNetwork)
                .Select(ip => ip.ToString());
        }
    }
}
