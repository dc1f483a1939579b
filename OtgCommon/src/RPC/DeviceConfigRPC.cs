/*
 * Fetches this device's configuration from a server. DoRequest posts a JSON request, built from
 * the master config, factory, IP prober and UPN, to the RPC endpoint. It then validates the reply
 * against a schema file beside the assembly, fills missing values from that schema's defaults, and
 * turns an error reply into ServerErrorException. When the reply's runtime settings carry no
 * NCSIEchoResolver, one is taken from the reply's filters.
 */
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Schema;
using OtgCommon.Json;
using OtgCommon.JsonObjects;
using OtgCommon.SystemUtil;

namespace OtgCommon.RPC
{
    public class DeviceConfigRPC
    {
        private static NLog.ILogger logger = NLog.LogManager.GetCurrentClassLogger();
        /// <summary>
        /// File name only, resolved against the directory of the executing assembly.
        /// </summary>
        private static readonly string DEVICE_CONFIG_RESPONSE_SCHEMA_FILE =
            "device_config_response_schema.json";


        private readonly MasterConfig              _masterConfig;
        private readonly SystemUtilFactory         _factory;
        private readonly ExternalIpProber          _externalIPProber;
        private readonly string                    _upn;

        public DeviceConfigRPC(MasterConfig masterConfig,
                               SystemUtilFactory factory,
                               ExternalIpProber externalIPProber,
                               string UPN)
        {
            _masterConfig = masterConfig;
            _factory = factory;
            _externalIPProber = externalIPProber;
            _upn = UPN;
        }

        /// <summary>
        /// Request device config from the server.
        /// </summary>
        /// <returns>device config</returns>
        public async Task<DeviceConfig> DoRequest()
        {
            string responseText = await GetRpcResponseText();
            DeviceConfigResponse deserializedConfig = ParseAndValidateRpcResponse(responseText);
            // Error is checked before Result is returned, so a reply that carries an error never
            // yields a config.
            if (deserializedConfig.Error != null)
            {
                throw new ServerErrorException(deserializedConfig.Error.Code, deserializedConfig.Error.Message);
            }
            return deserializedConfig.Result;
        }


        private DeviceConfigResponse ParseAndValidateRpcResponse(string responseText)
        {
            logger.Trace("+++ GetDeviceConfiguration()");
            logger.Info("Validating and Serializing WTC response..");
            
            JsonTextReader responseReader = new JsonTextReader(new StringReader(responseText)); 
            // The validating reader checks the response as JsonDeserializerWithDefaults reads it,
            // so validation applies to the raw reply before any default is inserted. With no
            // ValidationEventHandler attached, a failure surfaces as a JSchemaValidationException.
            JSchemaValidatingReader responseValidatedReader = new JSchemaValidatingReader(responseReader);
            // Location is a plain file path, so the schema is found beside this assembly.
            string schemaPath = Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), DEVICE_CONFIG_RESPONSE_SCHEMA_FILE);
            DeviceConfigResponse deviceConfigResponse = null;
            if (File.Exists(schemaPath))
            {
                using JsonTextReader schemaFileReader = new JsonTextReader(new StreamReader(schemaPath));
                JSchema deviceResponseSchema = JSchema.Load(schemaFileReader);
                responseValidatedReader.Schema = deviceResponseSchema;

                using JsonTextReader schemaReader = new JsonTextReader(new StreamReader(schemaPath));
                JsonDeserializerWithDefaults jsonDeserializer = new JsonDeserializerWithDefaults();
                deviceConfigResponse = jsonDeserializer.Deserialize<DeviceConfigResponse>(responseValidatedReader, schemaReader);
            }
            else
            {
                throw new FileNotFoundException($"Schema file not found at {schemaPath}." );
            }

            // An error reply is left to the caller's error check; otherwise assumes Result, Cfg,
            // Runtime and Otg are present after defaults are applied.
            if (deviceConfigResponse.Error == null && deviceConfigResponse.Result.Cfg.Runtime.Otg.NCSIEchoResolver == null)
            {
                // Find the 'NCSIEchoResolver' under 'filters'
                var otgConfig = deviceConfigResponse.Result.Cfg.Runtime.Otg;
                // Takes the first filter whose Domain and Rule are both null and uses its first
                // resolver. If there is no such filter, or it has no resolvers, NCSIEchoResolver
                // stays null.
                var firstFilter = (deviceConfigResponse.Result.Filters
                                                       .Where(f => (f.Domain == null && f.Rule == null))
                                                       .FirstOrDefault());
                otgConfig.NCSIEchoResolver = firstFilter?.Resolvers?.FirstOrDefault();
            }
            logger.Info("Validating and Serializing WTC response successful");
            logger.Debug("{runtime_configuration}", deviceConfigResponse);
            logger.Trace("--- GetDeviceConfiguration()");
            return deviceConfigResponse;
        }


        private async Task<string> GetRpcResponseText()
        {
            logger.Trace("+++ GetRpcResponseText()");
            
            // Endpoint is the configured RPC base URL with "/api/device" appended.
            string rpcEndpoint = _masterConfig.RpcURL + "/api/device";
            DeviceConfigRequestBuilder requestBuilder =
                new DeviceConfigRequestBuilder(_factory, _externalIPProber, _upn);
            DeviceConfigRequest configRequest = requestBuilder.Build(_masterConfig);
            JsonSerializerSettings jsonSerializerOption = new JsonSerializerSettings();
            // Null properties of the request are left out of the JSON rather than sent as null.
            jsonSerializerOption.NullValueHandling = NullValueHandling.Ignore;
            string requestJsonString = JsonConvert.SerializeObject(configRequest, jsonSerializerOption);
            logger.Debug("json string to send to WTC: {jsonString}", requestJsonString);

            logger.Info("Fetching runtime configuration from WTC...");
            string responseText;
            using (WebClient wc = new WebClient())
            {
                wc.Headers.Add("Content-Type", "application/json-rpc");
                // Sends the request body with an HTTP POST. WebClient reports a non-success HTTP
                // status as a WebException, so ServerErrorException covers only errors returned in
                // the reply body.
                responseText = await wc.UploadStringTaskAsync(rpcEndpoint, "POST", requestJsonString);
            }
            logger.Info("Fetching runtime configuration from WTC successful");
            logger.Debug("response text: {responseText}", responseText);
            logger.Trace("--- GetRpcResponseText()");

            return responseText;
        }

    }
}
