using System.Linq;
using System.Net;
using System.Net.Sockets;

namespace ITtelligence
{
    /// <summary>
    /// Name resolution and subnet checks
    /// </summary>
    public class Networks
    {
        /// <summary>
        /// Gets the first IPv4 address of a DNS name
        /// </summary>
        /// <param name="serverDNS">Only names with this DNS suffix are resolved; empty resolves any name</param>
        /// <param name="dnsName">The name to resolve</param>
        /// <returns>The address, or "" when the name is not resolved</returns>
        public static string GetIP(string serverDNS, string dnsName)
        {
            try
            {
                if (dnsName.ToLower().EndsWith(serverDNS.ToLower()))
                {
                    return Dns.GetHostAddresses(dnsName).First(a => a.AddressFamily == AddressFamily.InterNetwork).ToString();
                }
            }
            catch
            {
                // not resolved
            }
            return "";
        }

        /// <summary>
        /// Checks whether an IPv4 address lies in a subnet such as 10.1.0.0/16
        /// </summary>
        /// <param name="ipAddress">The address</param>
        /// <param name="subnet">The subnet's address</param>
        /// <param name="mask">The prefix length</param>
        /// <returns>False too when one of them does not parse</returns>
        public static bool IsIPAddressInSubnet(string ipAddress, string subnet, string mask)
        {
            IPAddress address, network;
            int prefix;
            if (!IPAddress.TryParse(ipAddress, out address) || !IPAddress.TryParse(subnet, out network) || !int.TryParse(mask, out prefix))
            {
                return false;
            }
            // a shift by 32 shifts nothing, so a prefix of 0 gets its empty mask here
            uint bits = prefix == 0 ? 0 : uint.MaxValue << (32 - prefix);
            return (ToNumber(address) & bits) == (ToNumber(network) & bits);
        }

        private static uint ToNumber(IPAddress address)
        {
            byte[] b = address.GetAddressBytes();
            return (uint)(b[0] << 24 | b[1] << 16 | b[2] << 8 | b[3]);
        }
    }
}
