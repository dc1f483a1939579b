/*
 * Lists Windows network adapters by running "ipconfig /all" and parsing its output line by line.
 * The loop fills in one adapter at a time: a header line starts a new adapter and pushes the
 * finished one into the result. Media State and address lines update the adapter being filled.
 * Each property is found by the ExtractProperty regex, which expects three leading spaces, the
 * label, dots and " : " before the value.
 */
using OtgCommon.JsonObjects;
using NLog;
using System.Diagnostics;
using System.Text.RegularExpressions;
using System.Collections.Generic;

namespace OtgCommon.SystemUtil
{
    public class NetworkUtilWindows : NetworkUtil
    {
        private ILogger logger = LogManager.GetCurrentClassLogger();

        public NetworkAdapterInformation[] GetNetworkAdapterInformation()
        {
            using var process = new Process
            {
                StartInfo = new ProcessStartInfo
                {
                    FileName = "ipconfig.exe",
                    Arguments = "/all",
                    UseShellExecute = false,
                    CreateNoWindow = true,
                    RedirectStandardOutput = true,
                }
            };

            // A failed start returns null, unlike output with no adapter headers, which returns an
            // empty array.
            if (false == process.Start())
            {
                logger.Warn("Failed to start ipconfig.exe");
                return null;
            }

            /*
             * for each section of adapters, we should:
             * 1. enabled?
             * 2. description
             * 3. IPv4 / IPv6
             */

            List<NetworkAdapterInformation> result = new List<NetworkAdapterInformation>();

            // This placeholder has no Description, so lines read before the first adapter header
            // fill it and are then discarded.
            NetworkAdapterInformation working = new NetworkAdapterInformation();

            while (false == process.StandardOutput.EndOfStream)
            {
                var line = process.StandardOutput.ReadLine();
                logger.Trace("Processing line: {0}", line);

                var description = ExtractAdapterDescription(line);
                
                if (description != null)
                {
                    if (working.Description != null)
                    {
                        result.Add(working);
                    }
                    
                    // Enabled starts true, and only a later Media State line for the same adapter
                    // can clear it.
                    working = new NetworkAdapterInformation
                    {
                        Enabled = true,
                        Description = description,
                    };
                    continue;
                }

                if (ExtractDisabled(line))
                {
                    working.Enabled = false;
                    continue;
                }



                // The checks run in a fixed order and each line counts for at most one of them; if
                // an adapter lists several matching addresses, the last one overwrites the earlier
                // ones.
                var ip = ExtractIPv4(line);
                if(ip != null)
                {
                    working.IPv4 = ip;
                    continue;
                }

                ip = ExtractIPv6(line);
                if (ip != null)
                {
                    working.IPv6 = ip;
                    continue;
                }

            } // end of each line.

            // the last description
            if (working.Description != null)
            {
                result.Add(working);
            }

            return result.ToArray();
        }

        private string ExtractIPv6(string line)
        {
            // Only link-local IPv6 lines match, so other IPv6 addresses of the adapter are not
            // recorded.
            var ip = ExtractProperty(line, "Link-local IPv6 Address");
            if (ip == null)
            {
                return null;
            }

            ip = ip.TrimEnd();
            if (ip.EndsWith("(Preferred)"))
            {
                ip = ip.Substring(0, ip.Length - "(Preferred)".Length);
            }
            
            logger.Debug("ipv6: {0}", ip);
            return ip;
        }

        private string ExtractIPv4(string line)
        {
            var ip = ExtractProperty(line, "IPv4 Address");
            if(ip == null)
            {
                return null;
            }

            // Trailing spaces are removed first so that a value ending in "(Preferred)" still
            // loses that suffix.
            ip = ip.TrimEnd();
            if (ip.EndsWith("(Preferred)"))
            {
                ip = ip.Substring(0, ip.Length - "(Preferred)".Length);
            }

            logger.Debug("ipv4: {0}", ip);
            return ip;
        }

        private bool ExtractDisabled(string line)
        {
            var mediaState = ExtractProperty(line, "Media State");
            // only care about media disconnected && disabled.
            bool result = (mediaState == "Media disconnected" || mediaState == "Disabled");
            // A line without a Media State label also returns false, so it falls through to the
            // address checks.
            if (mediaState != null)
            {
                logger.Debug("disabled: {0}", result);
            }
            return result;
        }

        private string ExtractProperty(string line, string keyword)
        {
            // The keyword is inserted into the pattern unescaped, and the greedy ".*" makes the
            // value start after the last ". : " on the line; lines that do not start with exactly
            // three spaces never match.
            var pattern = string.Format("^   {0}.*\\. : (.*)$", keyword);
            var match = Regex.Match(line, pattern);
            if (false == match.Success)
            {
                return null;
            }

            var result = match.Groups[1].Value;
            logger.Debug("got property {0}: {1}", keyword, result);
            return result;
        }

        // Extract:
        //   description: Intel(R) Dual Band Wireless-AC 3165
        // from:
        // Wireless LAN adapter Wi-Fi:
        private string ExtractAdapterDescription(string line)
        {
            // A header is any line that starts with a word character and ends in a colon; the
            // colon is dropped and the rest returned, so "Ethernet adapter Ethernet:" gives
            // "Ethernet adapter Ethernet".
            var pattern = @"^(\w.*):$";
            var match = Regex.Match(line, pattern);
            if (false == match.Success)
            {
                return null;
            }

            var result = match.Groups[1].Value;
            logger.Debug("description: {0}", result);
            return result;
        }
    }
}
