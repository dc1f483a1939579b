/*
 * Deserializes JSON into type T after SchemaDefaultsInsertor fills in missing values from the
 * schema's defaults, then converts the merged token with ToObject.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;


namespace OtgCommon.Json
{
    public class JsonDeserializerWithDefaults
    {
        public T Deserialize<T>(JsonReader jsonReader, JsonReader schemaReader)
        {
            logger.Trace("+++ Deserialize()");
            SchemaDefaultsInsertor insertor = new SchemaDefaultsInsertor();
            JToken resultJson = insertor.InsertDefaultValuesToJsonObject(schemaReader, jsonReader);
            logger.Trace("--- Deserialize()");
            return resultJson.ToObject<T>();
        }


        private static NLog.Logger logger = NLog.LogManager.GetCurrentClassLogger();
    }
}
