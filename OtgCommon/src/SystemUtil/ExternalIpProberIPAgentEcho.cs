/*
 * Gets the public IP over HTTPS from an echo page on the same host as the RPC server, reading the
 * whole response body as the address. The family cannot be requested from the server, so
 * GetExternalIp only filters the returned address. It gives null when the address is of the wrong
 * family or cannot be parsed. Network errors are not caught here.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;
using HtmlAgilityPack;
using NLog;

namespace OtgCommon.SystemUtil
{
    public class ExternalIPProberIPAgentEcho : ExternalIpProber
    {
        private string _url;

        private ILogger _logger = LogManager.GetCurrentClassLogger();

        public ExternalIPProberIPAgentEcho(string rpcURL)
        {
            if (!Uri.TryCreate(rpcURL, UriKind.Absolute, out var uri))
            {
                throw new ArgumentException(string.Format("Given server URL ('{0}') is not valid", rpcURL));
            }

            // Only the host of the given URL is kept; its scheme, port and path are replaced by
            // the fixed ones here.
            _url = "https://" + uri.Host + ":7771" + "/lib/ipagent_echo.php";
            _logger.Debug("Got URL: {0}", _url);
        }

        public async Task<string> GetExternalIp(int ipFamily)
        {
            _logger.Warn("ExternalIPProberIPAgentEcho does not support specifying IP family.");

            var doc = new HtmlDocument();

            using (WebResponse response = await WebRequest.CreateHttp(_url).GetResponseAsync())
            {
                using (Stream stream = response.GetResponseStream())
                {
                    doc.Load(stream);
                }
            }

            // The body is loaded as HTML and its whole inner text, trimmed of surrounding
            // whitespace and newlines, must be a bare address; the returned string is IPAddress's
            // own form of it.
            var ip = doc.DocumentNode.InnerHtml.Trim();
            IPAddress parsedAddress = null;
            if (false == IPAddress.TryParse(ip, out parsedAddress))
            {
                _logger.Error("Failed to parse the HTTPs response into IP address.");
                return null;
            }

            // An ipFamily other than 0 or 1 accepts either family.
            var actualFamily = parsedAddress.AddressFamily;
            if (ipFamily == 0 && actualFamily != AddressFamily.InterNetwork)
            {
                _logger.Warn("Wanted ipv4, but got {0}, returnning null.", actualFamily);
                return null;
            }

            if (ipFamily == 1 && actualFamily != AddressFamily.InterNetworkV6)
            {
                _logger.Warn("Wanted ipv6, but got {0}, returnning null.", actualFamily);
                return null;
            }

            return parsedAddress.ToString();
        }
    }
}
