using System.Threading.Tasks;

namespace OtgCommon.SystemUtil
{
    /// <summary>
    /// Finds the device's public address as the outside world sees it.
    /// </summary>
    public interface ExternalIpProber
    {
        /// <summary>
        /// ipFamily 0 asks for the IPv4 address, 1 for the IPv6 address; null when none was found.
        /// </summary>
        Task<string> GetExternalIp(int ipFamily);
    }
}
