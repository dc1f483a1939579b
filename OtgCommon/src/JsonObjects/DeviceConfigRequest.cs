/*
 * Models the JSON-RPC request a device sends to fetch its configuration. The JsonProperty
 * attributes fix the wire names: renaming a C# property leaves the request unchanged, while
 * editing an attribute changes it. DeviceConfigRPCTests show the request as sent: method
 * device_configure, the device key and version, the location name, the OS, the adapters and the
 * public addresses.
 */
using Newtonsoft.Json;

namespace OtgCommon.JsonObjects
{
    /// <summary>
    /// The JSON-RPC 2.0 body that asks the management server for the device's configuration.
    /// </summary>
    public class DeviceConfigRequest
    {
        [JsonProperty("jsonrpc")]
        public string JsonRpc { get; set; }
        [JsonProperty("method")]
        public string Method { get; set; }
        [JsonProperty("id")]
        public int ID { get; set; }
        [JsonProperty("params")]
        public Parameters Params { get; set; }

        public class Parameters
        {
            [JsonProperty("device")]
            public DeviceParam Device { get; set; }
            [JsonProperty("location")]
            public LocationParam Location { get; set; }
            [JsonProperty("extra")]
            public ExtraSystemInformation Extra { get; set; }
            /// <summary>
            /// Left null when no UPN is known. The tests then expect the user key to be absent, not
            /// present with a null value.
            /// </summary>
            [JsonProperty("user")]
            public UserParam User { get; set; }

            public class DeviceParam
            {
                [JsonProperty("key")]
                public string Key { get; set; }
                [JsonProperty("version")]
                public string Version { get; set; }
            }

            public class LocationParam
            {
                [JsonProperty("name")]
                public string Name { get; set; }
            }

            public class UserParam
            {
                [JsonProperty("email")]
                public string Email { get; set; }
                [JsonProperty("name")]
                public string Name { get; set; }
            }
        }
    }

    /// <summary>
    /// Machine details sent alongside the device key. In DeviceConfigRPCTests the public IPv4
    /// equals the answer of the DNS echo prober, and the adapters include the loopback one.
    /// </summary>
    public class ExtraSystemInformation
    {
        [JsonProperty("os")]
        public OSInformation OS { get; set; }
        [JsonProperty("nics")]
        public NetworkAdapterInformation[] Nics { get; set; }
        [JsonProperty("public_ips")]
        public IPInformation PublicIPs { get; set; }
    }

    public class OSInformation
    {
        [JsonProperty("type")]
        public string Type { get; set; }
        [JsonProperty("version")]
        public string Version { get; set; }
    }

    public class IPInformation
    {
        [JsonProperty("ipv4")]
        public string IPv4 { get; set; }
        [JsonProperty("ipv6")]
        public string IPv6 { get; set; }
    }

    public class NetworkAdapterInformation
    {
        [JsonProperty("enabled")]
        public bool Enabled { get; set; }
        [JsonProperty("description")]
        public string Description { get; set; }
        /// <summary>
        /// NetworkUtilWindowsTests expect the loopback adapter's IPv4 address here, read from
        /// ipconfig's output.
        /// </summary>
        [JsonProperty("ipv4")]
        public string IPv4 { get; set; }
        [JsonProperty("ipv6")]
        public string IPv6 { get; set; }
    }
}
