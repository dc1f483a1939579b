/*
 * Carries the forward zones and the two logging switches that Serialize writes into the resolver's
 * config file.
 */
using System.Collections.Generic;

namespace ConfigurationGrabber.Unbound
{
    public class UnboundConfig
    {
        public IEnumerable<ForwardZone> ForwardZones { get; set; }

        public bool UseSyslog { get; set; }

        public bool LogQueries { get; set; }

    }
}
