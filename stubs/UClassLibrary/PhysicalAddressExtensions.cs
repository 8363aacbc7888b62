// Stand-in for the UClassLibrary library: PhysicalAddress.ToString(separator) (see README).
using System.Linq;
using System.Net.NetworkInformation;

namespace UClassLibrary
{
    public static class PhysicalAddressExtensions
    {
        /// <summary>
        /// Upper-case hex pairs joined by separator, e.g. "00:1A:2B:3C:4D:5E"; empty for an empty
        /// address.
        /// </summary>
        public static string ToString(this PhysicalAddress mac, string separator)
        {
            if (mac == null)
                return string.Empty;

            return string.Join(separator ?? string.Empty, mac.GetAddressBytes().Select(b => b.ToString("X2")));
        }
    }
}
