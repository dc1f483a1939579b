using System.Text;
using NLog;

namespace ConfigurationGrabber.Unbound
{
    public class UnboundUtil
    {
        private static ILogger logger = LogManager.GetCurrentClassLogger();
        /// <summary>
        /// Tag layout: 8 fixed characters, then 32 characters of the UUID without dashes, then 64
        /// characters as two hex digits each, 168 characters in total.
        /// </summary>
        public string BuildDNSTag(string uuid, string locationTag)
        {
            logger.Trace("+++ BuildEDnsTag()");

            uuid = uuid ?? "";
            uuid = uuid.Replace("-", "");

            logger.Debug("BuildDNSTag: {uuid}, {locationTag}", uuid, locationTag);

            var sb = new StringBuilder();
            sb.Capacity = 8 + 32 + 64 * 2;

            sb.Append("54485110");   // magic
            // A short UUID is padded with '0' and a long one is cut to 32; for example "ab-cd"
            // gives "abcd" and 28 zeros.
            if (uuid.Length != 32)
            {
                logger.Warn("UUID should be 32 bytes, but got {0}", uuid.Length);
                if (uuid.Length > 32)
                {
                    uuid = uuid.Substring(0, 32);
                }
            }
            sb.Append(uuid);
            for (var i = uuid.Length; i < 32; ++i)
            {
                sb.Append('0');
            }

            // Throws if locationTag is null.
            if (locationTag.Length > 64)
            {
                logger.Warn("location tag is too long ({0}).", locationTag.Length);
                locationTag = locationTag.Substring(0, 64);
            }
            foreach (char c in locationTag)
            {
                // Each character is written as its code in hex, for example "A" gives "41";
                // a code above 0xFF is written as "?" so it too takes two digits.
                sb.AppendFormat("{0:x2}", (int)(c > 0xFF ? '?' : c));
            }

            // Pads with "00" pairs so the location part is always 128 characters.
            for (var i = locationTag.Length; i < 64; ++i)
            {
                sb.Append("00");
            }
            var ret = sb.ToString();

            logger.Debug("EDNS tag: {tag}", ret);
            logger.Trace("--- BuildEDnsTag()");
            return ret;
        }
    }
}
