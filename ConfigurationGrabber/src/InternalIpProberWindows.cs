using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Threading.Tasks;
using NLog;

namespace ConfigurationGrabber
{
    /// <summary>
    /// The unicast addresses of the interfaces that are up, loopback left out.
    /// </summary>
    class InternalIpProberWindows : InternalIpProber
    {
        private static Logger _logger = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Two entries, the first IPv4 and the first IPv6 address, each null where there is none.
        /// </summary>
        public Task<string[]> GetInternalIPs()
        {
            var addresses = DoGetInternalIPs();
            return Task.FromResult(new[]
            {
                addresses.FirstOrDefault(a => a.AddressFamily == AddressFamily.InterNetwork)?.ToString(),
                addresses.FirstOrDefault(a => a.AddressFamily == AddressFamily.InterNetworkV6)?.ToString()
            });
        }

        public List<IPAddress> DoGetInternalIPs()
        {
            _logger.Trace("+++ DoGetInternalIPs()");
            var addresses = NetworkInterface.GetAllNetworkInterfaces()
                .Where(nic => nic.OperationalStatus == OperationalStatus.Up &&
                              nic.NetworkInterfaceType != NetworkInterfaceType.Loopback)
                .SelectMany(nic => nic.GetIPProperties().UnicastAddresses)
                .Select(unicast => unicast.Address)
                .Where(address => !IPAddress.IsLoopback(address))
                .ToList();
            _logger.Debug("internal addresses: {0}", string.Join(' ', addresses));
            _logger.Trace("--- DoGetInternalIPs()");
            return addresses;
        }
    }
}
