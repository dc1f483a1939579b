/*
 * Finds the machine's public IP by sending a DNS query to a configured server and reading the
 * address in its answer. The constructor accepts either a URL or a bare host. A literal IPv4 or
 * IPv6 address becomes an endpoint on port 53 at once. A host name is resolved by GetIPFromDomain
 * only when the first GetExternalIp call needs it, and the resolved endpoints are cached in fields
 * for later calls.
 */
using System;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;
using DnsClient;
using DnsClient.Protocol;
using NLog;

namespace OtgCommon.SystemUtil
{
    public class ExternalIpProberDnsEcho : ExternalIpProber
    {
        private string dnsServer;
        /// <summary>
        /// At most one endpoint per address family is kept; a null field means that family is not
        /// known yet.
        /// </summary>
        private IPEndPoint ipv4Endpoint = null;
        private IPEndPoint ipv6Endpoint = null;

        private UriHostNameType uriHostNameType;

        private ILogger logger = LogManager.GetCurrentClassLogger();

        public ExternalIpProberDnsEcho(string queryServer)
        {
            logger.Trace("+++ ctor");
            if (queryServer == null)
            {
                logger.Warn("Got a null queryServer");
                return;
            }
            bool isValid = Uri.TryCreate(queryServer, UriKind.Absolute, out var uri);
            // A URL contributes only its host, so any port in it is dropped and port 53 is used; a
            // string that is not an absolute URL is used as given.
            dnsServer = isValid ? uri.DnsSafeHost : queryServer;

            uriHostNameType = Uri.CheckHostName(dnsServer);

            if (uriHostNameType == UriHostNameType.IPv4)
            {
                logger.Debug("queryServer is IPv4");
                ipv4Endpoint = new IPEndPoint(IPAddress.Parse(dnsServer), 53);
            }
            else if (uriHostNameType == UriHostNameType.IPv6)
            {
                logger.Debug("queryServer is IPv6");
                ipv6Endpoint = new IPEndPoint(IPAddress.Parse(dnsServer), 53);
            }
            logger.Trace("--- ctor");
        }

        public async Task<string> GetExternalIp(int ipFamily)
        {
            logger.Trace("+++ GetExternalIp()");
            
            IPEndPoint endpoint = null;
            // ipFamily 0 picks the IPv4 endpoint and any other value picks the IPv6 one; only the
            // value 1 switches the query below to AAAA.
            if (ipFamily == 0)
            {
                endpoint = ipv4Endpoint;
            }
            else
            {
                endpoint = ipv6Endpoint;
            }

            if (endpoint == null)
            {
                if (dnsServer == null)
                {
                    throw new ArgumentException("DNS server not set.");
                }

                // Resolution runs only while the wanted family has no endpoint, so a host with no
                // address of that family is looked up again on every call before the exception
                // below is thrown.
                GetIPFromDomain();

                if (ipFamily == 0)
                {
                    endpoint = ipv4Endpoint;
                }
                else
                {
                    endpoint = ipv6Endpoint;
                }
            }

            if (endpoint == null)
            {
                throw new ArgumentException("Invalid DNS server: " + dnsServer);
            }

            string resultIp = null;

            var dnsClient = new LookupClient(new IPEndPoint[] { endpoint });
            logger.Debug(string.Format("Sending query to {0}", endpoint));
            var queryType = QueryType.A;
            if (ipFamily == 1)
            {
                queryType = QueryType.AAAA;
            }
            var result = await dnsClient.QueryAsync("-", queryType, DnsClient.QueryClass.IN);

            logger.Debug("Got {n} answers.", result.Answers.Count);
            // The first address record in the answer is taken as the external IP; a reply without
            // one throws, which ExternalIPProbersWithRetry counts as a failed attempt.
            var record = result.Answers.OfType<AddressRecord>().FirstOrDefault();
            if (record != null)
            {
                resultIp = record.Address.ToString();
            }
            else
            {
                throw new System.IndexOutOfRangeException("No A record found in DNS reply, not able to determine external IP.");
            }

            logger.Debug("external IP: {ip}", resultIp);
            logger.Trace("--- GetExternalIp()");
            return resultIp;
        }

        private void GetIPFromDomain()
        {
            logger.Debug("Resolving DNS domain into IP: " + dnsServer);
            // GetHostAddresses can throw for an unknown host, and that exception leaves
            // GetExternalIp; existing endpoints are never replaced, so the first address of each
            // family wins.
            var hosts = Dns.GetHostAddresses(dnsServer);
            foreach (var host in hosts)
            {
                if (host.AddressFamily == AddressFamily.InterNetwork && ipv4Endpoint == null)
                {
                    logger.Debug(string.Format("Got IPv4 address {0}", host));
                    ipv4Endpoint = new IPEndPoint(host, 53);
                }
                else if (host.AddressFamily == AddressFamily.InterNetworkV6 && ipv6Endpoint == null)
                {
                    logger.Debug(string.Format("Got IPv6 address {0}", host));
                    ipv6Endpoint = new IPEndPoint(host, 53);
                }
            }
        }
    }
}
