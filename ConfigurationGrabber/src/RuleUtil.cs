using System.Collections.Generic;
using System.Net;
using NLog;
using OtgCommon.JsonObjects;

namespace ConfigurationGrabber
{
    /// <summary>
    /// Matches filter and location rules against the external address. A rule is an address range
    /// in CIDR notation, such as "203.0.113.0/24"; a bare address is a range of one.
    /// </summary>
    public class RuleUtil
    {
        private static Logger _logger = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// A null or empty rule matches any address, null included; a null address matches no
        /// other rule, and a rule that does not parse matches nothing.
        /// </summary>
        public bool IsRuleMatch(IPAddress address, string rule)
        {
            if (string.IsNullOrEmpty(rule))
            {
                return true;
            }
            if (address == null || !TryParseRule(rule, out var network, out var prefix) ||
                address.AddressFamily != network.AddressFamily)
            {
                return false;
            }
            var addressBytes = address.GetAddressBytes();
            var networkBytes = network.GetAddressBytes();
            for (var bit = 0; bit < prefix; ++bit)
            {
                var mask = 0x80 >> (bit % 8);
                if ((addressBytes[bit / 8] & mask) != (networkBytes[bit / 8] & mask))
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Keeps the filters whose rule is null, empty or parses.
        /// </summary>
        public IEnumerable<DeviceConfig.Filter> ValidateFilterRules(DeviceConfig.Filter[] filters)
        {
            var valid = new List<DeviceConfig.Filter>();
            foreach (var filter in filters)
            {
                if (string.IsNullOrEmpty(filter.Rule) || TryParseRule(filter.Rule, out _, out _))
                {
                    valid.Add(filter);
                }
                else
                {
                    _logger.Warn("Dropping the filter of domain {0}: invalid rule {1}", filter.Domain, filter.Rule);
                }
            }
            return valid;
        }

        private static bool TryParseRule(string rule, out IPAddress network, out int prefix)
        {
            var parts = rule.Trim().Split('/');
            prefix = -1;
            if (parts.Length > 2 || !IPAddress.TryParse(parts[0], out network))
            {
                network = null;
                return false;
            }
            var bits = network.GetAddressBytes().Length * 8;
            if (parts.Length == 1)
            {
                prefix = bits;
                return true;
            }
            return int.TryParse(parts[1], out prefix) && prefix >= 0 && prefix <= bits;
        }
    }
}
