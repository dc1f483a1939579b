/*
 * Gathers optional system details for a device request: the OS platform and version string,
 * network adapter information, and the external IPv4 and IPv6 addresses. Each lookup that throws
 * is logged as a warning and its part left null, so one failed lookup does not stop the others.
 */
using System;
using OtgCommon.JsonObjects;
using OtgCommon.SystemUtil;

namespace OtgCommon.RPC
{
    internal class ExtraInfoBuilder
    {
        private NLog.ILogger logger = NLog.LogManager.GetCurrentClassLogger();
        private readonly SystemUtilFactory _factory;
        private readonly ExternalIpProber _externalIPProber;

        public ExtraInfoBuilder(SystemUtilFactory factory,
                                ExternalIpProber externalIPProber)
        {
            _factory = factory;
            _externalIPProber = externalIPProber;
        }

        public ExtraSystemInformation BuildExtra()
        {
            OperatingSystem osInfo = Environment.OSVersion;
            OSInformation osInformation = new OSInformation()
            {
                Type = $"{osInfo.Platform:G}",
                Version = osInfo.VersionString
            };
            NetworkAdapterInformation[] networkAdapterInfo = null;
            try
            {
                networkAdapterInfo = _factory.GetNetworkUtil().GetNetworkAdapterInformation();
            }
            catch (Exception ex)
            {
                logger.Warn(ex, "Failed to get network adapter info");
            }
            IPInformation ipInfo = null;
            string ipv4 = null;
            try
            {
                // Wait blocks the calling thread until the probe finishes; a failure arrives
                // wrapped in an AggregateException, which the catch below handles.
                var task = _externalIPProber.GetExternalIp(0);
                task.Wait();
                ipv4 = task.Result; // IPv4
            }
            catch (Exception ex)
            {
                logger.Warn(ex, "Failed to get IPv4 external IP");
            }
            string ipv6 = null;
            try
            {
                var task = _externalIPProber.GetExternalIp(1);
                task.Wait();
                ipv6 = task.Result; // IPv6
            }
            catch (Exception ex)
            {
                logger.Warn(ex, "Failed to get IPv6 external IP");
            }

            // PublicIPs is set only when at least one address was found; otherwise it stays null.
            if (ipv4 != null || ipv6 != null)
            {
                ipInfo = new IPInformation()
                {
                    IPv4 = ipv4,
                    IPv6 = ipv6
                };
            }
            return new ExtraSystemInformation()
            {
                OS = osInformation,
                Nics = networkAdapterInfo,
                PublicIPs = ipInfo
            };
        }

    }
}
