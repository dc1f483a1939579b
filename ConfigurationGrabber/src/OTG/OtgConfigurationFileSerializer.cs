/*
 * Turns an OtgConfiguration into JSON by converting it to a JToken and writing that token
 * asynchronously to a caller-supplied TextWriter.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using NLog;
using System.IO;
using System.Threading.Tasks;

namespace ConfigurationGrabber.OTG
{
    class OtgConfigurationFileSerializer
    {
        private static Logger logger = LogManager.GetCurrentClassLogger();
        public TextWriter writer { get; set; }

        public async Task Serialize(TextWriter writer, OtgConfiguration config)
        {
            logger.Trace("+++ Serialize()");

            // Disposing the JsonTextWriter also closes the given writer by default, so callers
            // cannot write to it afterwards.
            using (JsonWriter jw = new JsonTextWriter(writer))
            {
                JToken t = JToken.FromObject(config);
                await t.WriteToAsync(jw);
            }

            logger.Trace("--- Serialize()");
        }
    }
}
