using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Threading.Tasks;
using NLog;

namespace ConfigurationGrabber
{
    /// <summary>
    /// The DNS servers of the interfaces that are up, each once; loopback servers are left out, as
    /// the local resolver listens there and forwarding to itself would loop.
    /// </summary>
    class DnsProberWindows : DnsProber
    {
        private static Logger _logger = LogManager.GetCurrentClassLogger();

        public Task<List<IPAddress>> GetDns()
        {
            _logger.Trace("+++ GetDns()");
            var servers = NetworkInterface.GetAllNetworkInterfaces()
                .Where(nic => nic.OperationalStatus == OperationalStatus.Up)
                .SelectMany(nic => nic.GetIPProperties().DnsAddresses)
                .Where(address => !IPAddress.IsLoopback(address))
                .Distinct()
                .ToList();
            _logger.Debug("system DNS servers: {0}", string.Join(' ', servers));
            _logger.Trace("--- GetDns()");
            return Task.FromResult(servers);
        }
    }
}
