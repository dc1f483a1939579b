/*
 * Describes the JSON settings document that Newtonsoft.Json reads into one object. Each property
 * is bound to the snake_case key named in its JsonProperty attribute, and the static_domains array
 * becomes an array of the nested domain-and-address type. Keys absent from the JSON leave their
 * property at its default: 0 for the integers and null for strings and arrays.
 */
using Newtonsoft.Json;

namespace ConfigurationGrabber.OTG
{
    public class OtgConfiguration
    {
        [JsonProperty("ncsi_interval")]
        public int NCSIInterval { get; set; }
        [JsonProperty("ncsi_interval_disconnected")]
        public int NCSIIntervalDisconnected { get; set; }
        [JsonProperty("ncsi_timeout")]
        public int NCSITimeout { get; set; }
        [JsonProperty("ncsi_event_delay")]
        public int NCSIEventDelay { get; set; }
        [JsonProperty("reconfigure_interval")]
        public int ReconfigureInterval { get; set; }
        [JsonProperty("ncsi_echo_resolver")]
        public string NCSIEchoResolver { get; set; }
        [JsonProperty("ncsi_url")]
        public string NCSIUrl { get; set; }
        [JsonProperty("log_level")]
        public string LogLevel { get; set; }
        [JsonProperty("tray_type")]
        public string TrayType { get; set; }
        [JsonProperty("filter_strategy")]
        public string FilterStrategy { get; set; }
        [JsonProperty("interfaces_to_ignore")]
        public string[] InterfacesToIgnore { get; set; }
        [JsonProperty("external_ip")]
        public string ExternalIP { get; set; }
        [JsonProperty("internal_ip")]
        public string InternalIP { get; set; }
        [JsonProperty("uuid")]
        public string UUID { get; set; }
        [JsonProperty("location_name")]
        public string LocationName { get; set; }
        [JsonProperty("location_tag")]
        public string LocationTag { get; set; }
        [JsonProperty("static_domains")]
        public StaticDomain[] StaticDomains { get; set; }

        /// <summary>
        /// One entry of static_domains, pairing a domain name with an address kept as text; nothing
        /// here checks that either is well formed.
        /// </summary>
        public class StaticDomain
        {
            [JsonProperty("domain")]
            public string Domain { get; set; }

            [JsonProperty("ip")]
            public string IP { get; set; }
        }
    }

}
