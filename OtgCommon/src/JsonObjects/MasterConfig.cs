using Newtonsoft.Json;

namespace OtgCommon.JsonObjects
{
    /// <summary>
    /// The program's settings file: where the management server is and who this device is.
    /// </summary>
    public class MasterConfig
    {
        [JsonProperty("rpc_url")]
        public string RpcURL { get; set; }
        [JsonProperty("device_key")]
        public string DeviceKey { get; set; }
        [JsonProperty("location_name")]
        public string LocationName { get; set; }
    }
}
