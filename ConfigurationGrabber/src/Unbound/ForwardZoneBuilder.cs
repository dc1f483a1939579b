/*
 * Turns a device's DNS filter list into forward-zone entries for a local resolver. The constructor
 * splits the system DNS servers by address family, and BuildForwardZones emits reverse-lookup
 * zones for them. It then runs the filters through PickValidFilters, which validates them, keeps
 * those whose rule matches the external IP, fills blanks via ProcessFilter and drops repeated
 * domains. FilterResolvers cuts each surviving filter's resolvers down to the enabled families,
 * and these zones are sorted and placed after the reverse zones. TestResolver is a separate probe
 * that sends up to three queries to one server.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using OtgCommon.JsonObjects;
using System.Net;
using DnsClient;
using System.Net.Sockets;
using NLog;

namespace ConfigurationGrabber.Unbound
{
    public class ForwardZoneBuilder
    {
        /// <summary>
        /// Stores the addresses as strings in three forms: all of them, IPv4 only and IPv6 only. A
        /// null list yields three empty arrays, so later code never meets null in these fields.
        /// </summary>
        public ForwardZoneBuilder(string locationTag, List<IPAddress> systemDnsSetting, IPAddress externalIP)
        {
            _logger.Trace("+++ ForwardZoneBuilder()");
            this.locationTag = locationTag;
            this.externalIP = externalIP;
            if (systemDnsSetting == null)
            {
                this.systemDNSSettings = new string[0];
                this.systemDNSIPV4 = new string[0];
                this.systemDNSIPV6 = new string[0];
            }
            else
            {
                this.systemDNSSettings = systemDnsSetting.Select(addr => addr.ToString()).ToArray();
                this.systemDNSIPV4 = systemDnsSetting.Where(addr => addr.AddressFamily == AddressFamily.InterNetwork)
                                                     .Select(addr => addr.ToString())
                                                     .ToArray();
                this.systemDNSIPV6 = systemDnsSetting.Where(addr => addr.AddressFamily == AddressFamily.InterNetworkV6)
                                                     .Select(addr => addr.ToString())
                                                     .ToArray();
            }
            _logger.Trace("--- ForwardZoneBuilder()");
        }

        public IEnumerable<ForwardZone> BuildForwardZones(DeviceConfig deviceConfig, bool ipv4, bool ipv6)
        {
            _logger.Trace("+++ BuildForwardZones()");

            var ret = new List<ForwardZone>();
            
            // in-addr.arpa and ip6.arpa send reverse lookups to the system servers of the matching
            // family, and a family with no system server gets no zone. These two zones come ahead
            // of the filter zones.
            if (systemDNSIPV4 != null && systemDNSIPV4.Count() != 0)
            {
                ret.Add(new ForwardZone { Domain = "in-addr.arpa", Resolvers = systemDNSIPV4 });
            }
            if (systemDNSIPV6 != null && systemDNSIPV6.Count() != 0)
            {
                ret.Add(new ForwardZone { Domain = "ip6.arpa", Resolvers = systemDNSIPV6 });
            }

            var filtered = PickValidFilters(deviceConfig.Filters)
                .Select(vf => new ForwardZone
                {
                    Domain = vf.Domain,
                    Resolvers = FilterResolvers(vf.Resolvers, ipv4, ipv6)
                }).ToArray();

            // Sorts with ForwardZone's own comparison; only the filter zones are sorted, so the
            // reverse zones stay at the front.
            Array.Sort(filtered);

            ret.AddRange(filtered);

            _logger.Info("{count} forward zones generated.", ret.Count());
            _logger.Debug("Forward zone detail:");
            foreach (var f in ret)
            {
                _logger.Debug("domain: {0}, resolvers: {1}", f.Domain, string.Join(' ', f.Resolvers ?? new string[0]));
            }

            _logger.Trace("--- BuildForwardZones()");
            return ret;
        }

        private string[] FilterResolvers(string[] resolvers, bool ipv4, bool ipv6)
        {
            return resolvers.Where(resolver => {
                IPAddress addr = null;
                if (!IPAddress.TryParse(resolver, out addr))
                {
                    return false;
                }
                if (ipv4 && addr.AddressFamily == AddressFamily.InterNetwork)
                {
                    return true;
                }
                if (ipv6 && addr.AddressFamily == AddressFamily.InterNetworkV6)
                {
                    return true;
                }
                return false;
            }).ToArray();
        }

        private List<DeviceConfig.Filter> PickValidFilters(DeviceConfig.Filter[] filters)
        {
            _logger.Trace("+++ PickValidFilters()");
            var ruleUtil = new RuleUtil();
            var validRules = ruleUtil.ValidateFilterRules(filters);

            _logger.Debug("filters with valid or null rules:");
            foreach (var vr in validRules)
            {
                _logger.Debug("rule: {0}, domain: {1}, resolvers: [{2}]", vr.Rule, vr.Domain, string.Join(' ', vr.Resolvers ?? new string[0]));
            }

            // A filter is kept only if ResolveAs is null and RuleUtil reports that its rule
            // matches the external IP given to the constructor.
            var matchedRules = validRules.Where(f => f.ResolveAs == null && ruleUtil.IsRuleMatch(externalIP, f.Rule));

            _logger.Debug("picked (matching rule) filters:");
            foreach (var mr in matchedRules)
            {
                _logger.Debug("rule: {0}, domain: {1}, resolvers: [{2}]", mr.Rule, mr.Domain, string.Join(' ', mr.Resolvers ?? new string[0]));
            }

            var ret = new List<DeviceConfig.Filter>();

            // Merges filters that share a domain, so ret holds each domain once and
            // SingleOrDefault cannot find two matches. A filter with a rule replaces an earlier
            // rule-less one for the same domain; once a domain has a rule, later filters for it
            // are ignored. Example: for a.com with rules null, r1 and r2 in that order, the result
            // is a.com with r1 and r1's resolvers.
            foreach (var f in matchedRules)
            {
                var processed = ProcessFilter(f);
                var existing = ret.SingleOrDefault(vf => vf.Domain == processed.Domain);
                if (existing != null && string.IsNullOrEmpty(existing.Rule))
                {
                    if (!string.IsNullOrEmpty(f.Rule))
                    {
                        existing.Rule = processed.Rule;
                        existing.Resolvers = processed.Resolvers;
                    }
                }
                else if (existing == null)
                {
                    ret.Add(new DeviceConfig.Filter
                    {
                        Domain = processed.Domain,
                        Rule = processed.Rule,
                        Resolvers = processed.Resolvers
                    });
                }
            }

            _logger.Debug("unique (duplicates and conflicts removed) filters:");
            foreach (var r in ret)
            {
                _logger.Debug("rule: {0}, domain: {1}, resolvers: [{2}]", r.Rule, r.Domain, string.Join(' ', r.Resolvers ?? new string[0]));
            }

            _logger.Trace("--- PickValidFilters()");
            return ret;
        }

        /// <summary>
        /// Parses the address, then sends an A query for domain.com. It tries at most three times
        /// and stops at the first attempt that completes without an exception. An unparseable
        /// address returns false without any query, and three failed attempts log a warning and
        /// return false.
        /// </summary>
        private bool TestResolver(string resolver)
        {
            var success = false;
            IPAddress addr = null;
            if (!IPAddress.TryParse(resolver, out addr))
            {
                _logger.Warn("`{0}` is not a valid DNS server address.", resolver);
                return false;
            }
            for (var i=0; i<3; ++i)
            {
                try
                {
                    var lookup = new LookupClient(addr);
                    _logger.Debug($"Sending query to {addr}");
                    var result = lookup.Query("domain.com", QueryType.A);
                    _logger.Debug("Got {0} answers.", result.Answers.Count);
                    success = true;
                }
                catch (Exception ex)
                {
                    _logger.Warn(ex, "Resolver `{1}` test #{0} failed.", i, resolver);
                    continue;
                }
                break;
            }
            if (!success)
            {
                _logger.Warn("Resolver failed {0} times!", 3);
                return false;
            }


            return true;
        }

        /// <summary>
        /// Builds a new filter rather than editing the given one. Missing or empty resolvers fall
        /// back to all system DNS servers of both families, and a null or empty domain becomes "."
        /// (the root). Filters with empty and with null domains therefore merge into one "." zone
        /// in PickValidFilters.
        /// </summary>
        private DeviceConfig.Filter ProcessFilter(DeviceConfig.Filter filter)
        {
            string[] resolvers = filter.Resolvers;
            if (resolvers == null || resolvers.Length == 0)
            {
                resolvers = this.systemDNSSettings;
            }
            var domain = filter.Domain;
            if (string.IsNullOrEmpty(domain))
            {
                domain = ".";
            }
            var ret = new DeviceConfig.Filter
            {
                Resolvers = resolvers,
                Rule = filter.Rule,
                Domain = domain
            };
            return ret;
        }

        static ILogger _logger = LogManager.GetCurrentClassLogger();
        private string locationTag;
        /// <summary>
        /// The address tested against each filter's rule in PickValidFilters.
        /// </summary>
        private IPAddress externalIP;
        private string[] systemDNSSettings;
        private string[] systemDNSIPV4;
        private string[] systemDNSIPV6;
    }
}
