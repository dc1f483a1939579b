/*
 * Runs one configuration pass for the device. It loads the master config and asks the server for
 * the device configuration. It then either carries out a server action (upgrade, uninstall,
 * shutdown) and stops, or works out the roaming client's settings and the resolver's forward zones
 * and applies them. Each stage maps its own failures to an ExitCode and returns early, so a later
 * stage only runs on a fully fetched config. The external address found by the probers chooses the
 * location and also shapes the forward zones.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using ConfigurationGrabber.OTG;
using ConfigurationGrabber.Unbound;
using Newtonsoft.Json;
using Newtonsoft.Json.Schema;
using NLog;
using OtgCommon.Exceptions;
using OtgCommon.Json;
using OtgCommon.JsonObjects;
using OtgCommon.RPC;
using OtgCommon.SystemUtil;

namespace ConfigurationGrabber
{
    /// <summary>
    /// ConfigurationGrabber &lt;master config file&gt; &lt;settings file&gt;: fetches the device
    /// configuration, acts on its actions, writes the roaming client's settings and brings the
    /// local resolver in line with them. The exit code is an ExitCode.
    /// </summary>
    class Program
    {
        private static Logger _logger = LogManager.GetCurrentClassLogger();

        static async Task<int> Main(string[] args)
        {
            // Both paths are required; any other argument count exits before the single-instance
            // mutex is taken.
            if (args.Length != 2)
            {
                _logger.Error("Usage: ConfigurationGrabber <master config file> <settings file>");
                return (int)ExitCode.InvalidParameter;
            }
            // The named mutex is shared across processes: isOnlyInstance is false when another
            // process already created it, so two passes never write the settings or the resolver
            // files at the same time.
            using (var mutex = new Mutex(true, "ConfigurationGrabber", out bool isOnlyInstance))
            {
                if (!isOnlyInstance)
                {
                    _logger.Error("Another instance is already running.");
                    return (int)ExitCode.IsAlreadyRunning;
                }
                var exitCode = await Run(args[0], args[1]);
                _logger.Info("Exiting with {0}", exitCode);
                return (int)exitCode;
            }
        }

        private static async Task<ExitCode> Run(string masterConfigPath, string settingsPath)
        {
            _logger.Trace("+++ Run()");
            MasterConfig masterConfig;
            try
            {
                // An empty file deserializes to null. The throw gives that case the same
                // FailedToLoadMasterConfig exit as a missing file or bad JSON.
                masterConfig = JsonConvert.DeserializeObject<MasterConfig>(await File.ReadAllTextAsync(masterConfigPath))
                    ?? throw new InvalidDataException("The master config is empty.");
            }
            catch (Exception ex)
            {
                _logger.Error(ex, "Failed to load the master config {0}", masterConfigPath);
                return ExitCode.FailedToLoadMasterConfig;
            }

            var factory = new SystemUtilFactoryWindows();
            var userUtil = factory.GetUserUtil();
            var username = userUtil.GetCurrentUsername();
            // With no current user, upn stays null and the request is sent without user details.
            var upn = username == null ? null : userUtil.GetUserUPN(username);

            // Probers are tried in the order they are added. Per ExternalIpProberTests, each gets
            // two attempts, and a throw or a null answer counts as a miss. The chain returns null
            // when every prober misses.
            var prober = new ExternalIPProbersWithRetry();
            prober.Probers.Add(new ExternalIpProberDnsEcho(masterConfig.RpcURL));
            prober.Probers.Add(new ExternalIPProberIPAgentEcho(masterConfig.RpcURL));

            DeviceConfig deviceConfig;
            try
            {
                // Only these three failure kinds become exit codes. A reply that breaks the
                // schema, or whose values don't match their defaults' types, gives
                // DeviceConfigValidationError.
                deviceConfig = await new DeviceConfigRPC(masterConfig, factory, prober, upn).DoRequest();
            }
            catch (ServerErrorException ex)
            {
                _logger.Error(ex, "The server replied with an error.");
                return ExitCode.ServerError;
            }
            catch (Exception ex) when (ex is JSchemaValidationException || ex is TypeDoNotMatchException)
            {
                _logger.Error(ex, "The device configuration is not valid.");
                return ExitCode.DeviceConfigValidationError;
            }
            catch (WebException ex)
            {
                _logger.Error(ex, "Failed to reach the server.");
                return ExitCode.NetworkFailed;
            }

            var operations = new SystemOperationsWindows();
            var actions = deviceConfig.Actions;
            try
            {
                // Upgrade returns false when the offered version is not newer, and the pass then
                // goes on to the other actions and the normal configuration. A malformed version
                // string throws from Version.Parse and ends as ActionFailed.
                if (actions.Upgrade != null &&
                    await operations.Upgrade(actions.Upgrade.URL, actions.Upgrade.Args, Version.Parse(actions.Upgrade.Version)))
                {
                    return ExitCode.Success;
                }
                // Uninstall and shutdown end the pass with Success without writing the settings or
                // touching the resolver files.
                if (actions.Uninstall)
                {
                    await operations.Uninstall();
                    return ExitCode.Success;
                }
                if (actions.Shutdown)
                {
                    await operations.Shutdown();
                    return ExitCode.Success;
                }
            }
            catch (Exception ex)
            {
                _logger.Error(ex, "Failed to carry out the server's action.");
                return ExitCode.ActionFailed;
            }

            // Family 0 asks for an IPv4 address. A null or unparsable answer leaves
            // externalAddress null. Per RuleUtilTests, a null address fails any CIDR rule, so only
            // locations without a rule can then be chosen.
            var externalIP = await prober.GetExternalIp(0);
            IPAddress.TryParse(externalIP, out var externalAddress);
            var ruleUtil = new RuleUtil();
            // The first location in list order whose rule matches wins. With none, location stays
            // null, and the name and tag passed on below are null or empty.
            var location = deviceConfig.Cfg.Runtime.Locations.FirstOrDefault(l => ruleUtil.IsRuleMatch(externalAddress, l.Rule));
            _logger.Info("external IP {0}, location {1}", externalIP, location?.Name);

            var internalIPs = await new InternalIpProberWindows().GetInternalIPs();
            var settings = new OtgConfigurationExtract().Extract(deviceConfig, location, externalIP);
            settings.ExternalIP = externalIP;
            // internalIPs may hold null entries; they are skipped here and again when the
            // addresses are pushed to the resolver.
            settings.InternalIP = internalIPs.FirstOrDefault(ip => ip != null);

            var unboundControl = new UnboundControlWindows();
            // The manager works in the folder that holds the resolver's main config file.
            var unboundConfigManager = new UnboundConfigFileManager(Path.GetDirectoryName(unboundControl.unboundConfigPath));
            try
            {
                // Per SafeWriteTests, SafeWrite keeps the previous settings file when the callback
                // throws or returns false. leaveOpen leaves the stream under SafeWrite's control.
                await new SafeWrite(settingsPath).Write(async fs =>
                {
                    await new OtgConfigurationFileSerializer().Serialize(new StreamWriter(fs, leaveOpen: true), settings);
                    return true;
                });

                var otg = deviceConfig.Cfg.Runtime.Otg;
                var unboundConfig = new UnboundConfig
                {
                    ForwardZones = new ForwardZoneBuilder(location?.Tag, await new DnsProberWindows().GetDns(), externalAddress)
                        .BuildForwardZones(deviceConfig, true, true),
                    UseSyslog = otg.UnboundUseSyslog,
                    LogQueries = otg.UnboundLogQueries
                };
                // Both a false result and an exception end as DistributionFailed before the
                // resolver is reloaded or started.
                if (!await unboundConfigManager.CreateFiles(unboundConfig))
                {
                    return ExitCode.DistributionFailed;
                }
            }
            catch (Exception ex)
            {
                _logger.Error(ex, "Failed to write the configuration.");
                return ExitCode.DistributionFailed;
            }

            // With no location the tag part is empty, and BuildDNSTag zero-pads it like any short
            // value.
            var eDnsTag = new UnboundUtil().BuildDNSTag(settings.UUID, location?.Tag ?? "");
            try
            {
                // The summary records the tag, the addresses and the config file, so a pass that
                // changes none of them leaves the running resolver alone. The summary is written
                // only after every step below succeeds, so a pass that fails part-way is repeated
                // in full next time.
                if (unboundConfigManager.UnboundConfigChanged(eDnsTag, internalIPs))
                {
                    // A stopped service is started; a running one is told to reload. In both cases
                    // the tag and the addresses are set afterwards.
                    if (!unboundControl.IsServiceRunning())
                    {
                        unboundControl.StartService();
                    }
                    else
                    {
                        await unboundControl.Reload();
                    }
                    await unboundControl.SetEDnsTag(eDnsTag);
                    foreach (var internalIP in internalIPs.Where(ip => ip != null))
                    {
                        await unboundControl.SetInternalIP(internalIP);
                    }
                    unboundConfigManager.GenerateUnboundConfigSummary(eDnsTag, internalIPs);
                }
                else
                {
                    _logger.Info("The resolver's configuration is unchanged.");
                }
            }
            catch (ExecutableError ex)
            {
                // Only ExecutableError, which a failing control command raises, is mapped here.
                _logger.Error(ex, "Failed to configure the resolver.");
                return ExitCode.ActionFailed;
            }

            _logger.Trace("--- Run()");
            return ExitCode.Success;
        }
    }
}
