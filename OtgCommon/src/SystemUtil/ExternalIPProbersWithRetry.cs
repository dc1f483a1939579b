/*
 * Combines several IP probers into one, trying them in list order and calling each up to
 * RetryCount times. The first non-null address wins. A null result or an exception only moves on
 * to the next attempt, and null is returned once every attempt is spent.
 */
using NLog;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace OtgCommon.SystemUtil
{
    public class ExternalIPProbersWithRetry : ExternalIpProber
    {
        public int RetryCount { get; set; } = 2;

        public List<ExternalIpProber> Probers { get; } = new List<ExternalIpProber>();
        
        private ILogger _logger = LogManager.GetCurrentClassLogger();

        public async Task<string> GetExternalIp(int ipFamily)
        {
            foreach (var prober in Probers)
            {
                // With the default RetryCount of 2 and three probers, at most six calls are made;
                // a RetryCount of zero or less, or an empty list, returns null without calling any
                // prober.
                for(int retry = 0; retry < RetryCount; retry++)
                {
                    _logger.Debug("prober {0}, #{1}.", prober, retry);
                    try {
                        var got = await prober.GetExternalIp(ipFamily);
                        if (got != null)
                        {
                            return got;
                        }
                        else
                        {
                            _logger.Warn("Prober returned empty result. (#{0}).", retry);
                        }
                    }
                    catch (Exception e) {
                        _logger.Warn("Failed to get external IP (#{0}).", retry);
                        _logger.Warn(e);
                    }
                }
            }

            _logger.Warn("Got no result.");
            return null;
        }

    } // end of ExternalIPProbersWithRetry
}
