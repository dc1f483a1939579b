/*
 * Builds an OtgConfiguration from a device configuration, an optional location and an external IP.
 * Extract copies the runtime OTG settings. When NCSIEchoResolver is empty, it falls back to the
 * first resolver of the first filter that has neither a domain nor a rule. Static domains come
 * from ProcessStaticDomains, which calls PickStaticDomains to select filters that have ResolveAs
 * and whose rule matches the external address. It then reduces each domain to a host name, merges
 * duplicates and resolves entries without an IP through synchronous DNS lookups. Entries still
 * lacking an IP are dropped.
 */
using NLog;
using OtgCommon.JsonObjects;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;

namespace ConfigurationGrabber.OTG
{
    /// <summary>
    /// Holds no instance state, so one instance can serve repeated Extract calls.
    /// </summary>
    class OtgConfigurationExtract
    {
        private static Logger _logger = LogManager.GetCurrentClassLogger();


        /// <summary>
        /// deviceConfig, its Cfg.Runtime.Otg and its Filters must be non-null because they are read
        /// directly, while a null location just leaves LocationName and LocationTag null.
        /// </summary>
        public OtgConfiguration Extract(DeviceConfig deviceConfig,
            DeviceConfig.CfgType.RuntimeConfig.Location location,
                string externalIP)
        {
            _logger.Trace("+++ Extract()");
            DeviceConfig.CfgType.RuntimeConfig.OTGConfig c = deviceConfig.Cfg.Runtime.Otg;
            string NCSIEchoResolver = c.NCSIEchoResolver;
            if (string.IsNullOrEmpty(NCSIEchoResolver))
            {
                //in case we don't find the specific ones from the device config, default from a role level
                DeviceConfig.Filter fs = deviceConfig.Filters.Where(f => f.Domain == null && f.Rule == null).FirstOrDefault();
                // If no such filter exists or it has no resolvers, the value stays null and is
                // carried into the result as null.
                NCSIEchoResolver = fs?.Resolvers?.FirstOrDefault();
                _logger.Warn("otg.NCSIEchoResolver is empty, using values from filter: {0}", NCSIEchoResolver);
            }

            var locationName = location?.Name;
            var locationTag = location?.Tag;
            // Static domains are resolved before the object is built, so slow DNS lookups delay
            // the whole extraction.
            OtgConfiguration.StaticDomain[] sds = ProcessStaticDomains(deviceConfig, externalIP);
            OtgConfiguration cg = new OtgConfiguration
            {
                NCSIInterval = c.NCSIInterval,
                NCSIIntervalDisconnected = c.NCSIIntervalDisconnected,
                NCSITimeout = c.NCSITimeout,
                NCSIEventDelay = c.NCSIEventDelay,
                ReconfigureInterval = deviceConfig.Cfg.Runtime.Reconfigure,

                NCSIEchoResolver = NCSIEchoResolver,
                NCSIUrl = c.NCSIUrl,

                LogLevel = c.LogLevel,
                TrayType = c.TrayType,

                InterfacesToIgnore = c.InterfacesToIgnore,
                FilterStrategy = c.FilterStrategy,
                StaticDomains = sds,
                UUID = deviceConfig.Cfg.Runtime.User,
                LocationName = locationName,
                LocationTag = locationTag,
            };
            _logger.Debug("got {@otgConfig}", cg);

            _logger.Trace("--- Extract()");
            return cg;
        }

        /// <summary>
        /// Returns one entry per distinct host name, each with a non-empty IP. An explicit IP wins
        /// over a blank entry for the same host, and when two entries both give an IP, the later
        /// one is kept.
        /// </summary>
        private OtgConfiguration.StaticDomain[] ProcessStaticDomains(DeviceConfig deviceConfig, string externalIP)
        {
            _logger.Debug("Processing static domains.");

            OtgConfiguration.StaticDomain[] sda = PickStaticDomains(deviceConfig, externalIP);
            // Maps host name to IP, where an empty string marks a host that still has to be
            // resolved.
            IDictionary<string, string> s2ip = new Dictionary<string, string>();

            //get a set of domain to (maybe) ip pairs
            foreach (OtgConfiguration.StaticDomain sd in sda)
            {
                // A failure on one entry, such as a null or malformed domain, is logged and skips
                // only that entry.
                try
                {
                    string domain = sd.Domain;

                    //if a user uses domain that doesn't have the prefix, add prefix
                    if (!domain.Contains("://")) { domain = "http://" + domain; }
                    //inject an HTTP prefix and parse into a valid URI
                    Uri u = new Uri(domain);
                    domain = u.DnsSafeHost;
                    //if no ip is specified, then use the domain as key and use the empty string as value
                    //that is, the key will be resolved later on
                    if (string.IsNullOrEmpty(sd.IP))
                    {
                        // A blank entry never overwrites an IP already stored for the same host.
                        if (!s2ip.ContainsKey(domain)) { s2ip[domain] = ""; }
                    }
                    //if ip is not null, then we have enough information already
                    else { s2ip[domain] = sd.IP; }

                    _logger.Debug("formatting static domain {{ {0} && {1} }} to {{ {2} && {3} }}", sd.Domain, sd.IP, domain, s2ip[domain]);
                }
                catch (Exception ex) { _logger.Warn(ex, "Error occured while processing static domain {{ {0} && {1} }}", sd.Domain, sd.IP); }
            }

            // convert into a standard static domains entries
            List<OtgConfiguration.StaticDomain> sdl = new List<OtgConfiguration.StaticDomain>();

            foreach (string domain in s2ip.Keys)
            {
                string ip = s2ip[domain];
                // Only hosts without a supplied IP are looked up, and Dns.GetHostEntry blocks the
                // calling thread while it does so.
                if (string.IsNullOrEmpty(ip))
                {
                    try
                    {
                        _logger.Info("resolving {0}", domain);
                        IPHostEntry h = Dns.GetHostEntry(domain);
                        if (h.AddressList.Count() > 0)
                        {
                            foreach (IPAddress a in h.AddressList)
                            {
                                if (a.AddressFamily == AddressFamily.InterNetwork)
                                {
                                    // The first IPv4 address in the returned list is taken. If the
                                    // list holds only IPv6 addresses, ip stays empty.
                                    ip = a.ToString();
                                    _logger.Debug("Resolved: {{ {0} => {1} }}", domain, ip);
                                    //break, only take the first IPv4
                                    break;
                                }
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        // A failed lookup leaves ip empty, so the host is omitted below instead of
                        // the whole run failing.
                        _logger.Warn(ex, "Error occured while trying to resolve entry {0}", domain);
                    }
                }

                // Hosts that still have no address are left out of the result.
                if (!string.IsNullOrEmpty(ip))
                {
                    sdl.Add(new OtgConfiguration.StaticDomain() { Domain = domain, IP = ip });
                }
            }

            _logger.Debug("static domains:");
            foreach (OtgConfiguration.StaticDomain sd in sdl)
            {
                _logger.Debug("domain: {0}, ip: {1}", sd.Domain, sd.IP);
            }

            return sdl.ToArray();
        }

        /// <summary>
        /// Filters with a null ResolveAs, or whose Rule does not match the external address
        /// according to RuleUtil.IsRuleMatch, contribute nothing.
        /// </summary>
        private OtgConfiguration.StaticDomain[] PickStaticDomains(DeviceConfig deviceConfig, string externalIP)
        {
            RuleUtil ru = new RuleUtil();

            IPAddress externalAddress = null;
            // A null or unparsable external IP only logs a warning, and externalAddress then stays
            // null for every IsRuleMatch call.
            if (!IPAddress.TryParse(externalIP, out externalAddress))
            {
                _logger.Warn("Cannot parse external IP {0} into IP address.", externalIP);
            }

            _logger.Debug("Got {0} filters.", deviceConfig.Filters.Count());
            // The query is lazy, so both the Count below and the foreach run IsRuleMatch over all
            // filters again.
            IEnumerable<DeviceConfig.Filter> filters = (from f in deviceConfig.Filters
                                                        where f.ResolveAs != null &&
                                                                ru.IsRuleMatch(externalAddress, f.Rule)
                                                        select f);
            _logger.Debug("Got {0} valid filters.", filters.Count());

            List<OtgConfiguration.StaticDomain> sdl = new List<OtgConfiguration.StaticDomain>();
            foreach (DeviceConfig.Filter f in filters)
            {
                // An empty ResolveAs yields a domain with no IP, which ProcessStaticDomains later
                // resolves through DNS.
                if (f.ResolveAs.Length == 0)
                {
                    sdl.Add(new OtgConfiguration.StaticDomain { Domain = f.Domain });
                }
                else
                {
                    // Entries that are not addresses are skipped; filters with only IPv6 addresses
                    // are left out.
                    string ip = f.ResolveAs.FirstOrDefault(addr =>
                        IPAddress.TryParse(addr, out var parsed) && parsed.AddressFamily == AddressFamily.InterNetwork);
                    if (ip != null)
                    {
                        sdl.Add(new OtgConfiguration.StaticDomain { Domain = f.Domain, IP = ip });
                    }
                }
            }
            _logger.Debug("Got {0} static domains.", sdl.Count());
            return sdl.ToArray();
        }
    }
}
