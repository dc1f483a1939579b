using Newtonsoft.Json;

namespace OtgCommon.JsonObjects
{
    /// <summary>
    /// The JSON-RPC 2.0 reply to the device configuration request: a result or an error.
    /// </summary>
    public class DeviceConfigResponse
    {
        [JsonProperty("result")]
        public DeviceConfig Result { get; set; }
        [JsonProperty("error")]
        public ErrorType Error { get; set; }

        public class ErrorType
        {
            [JsonProperty("code")]
            public int Code { get; set; }
            [JsonProperty("message")]
            public string Message { get; set; }
        }
    }
}
