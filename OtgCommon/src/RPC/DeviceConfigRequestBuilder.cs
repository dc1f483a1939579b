/*
 * Builds the JSON-RPC 2.0 "device_configure" request for this device. The device key and the
 * optional location name come from the MasterConfig, and host details come from ExtraInfoBuilder,
 * which uses the factory and IP prober held by this class. A user node is added only when a UPN
 * was given, and the device version is read from ConfigurationGrabber.dll next to the entry
 * assembly. Each Build call gathers host details again and picks a new random ID.
 */
using OtgCommon.JsonObjects;
using NLog;
using OtgCommon.SystemUtil;
using System;
using System.IO;
using System.Linq;
using System.Reflection;

namespace OtgCommon.RPC
{
    class DeviceConfigRequestBuilder
    {
        private readonly SystemUtilFactory _factory;
        private readonly ExternalIpProber _externalIPProber;
        private readonly string _upn;
        private ILogger logger = LogManager.GetCurrentClassLogger();

        private Random random = new Random();

        public DeviceConfigRequestBuilder(SystemUtilFactory factory, ExternalIpProber externalIPProber, string upn)
        {
            _factory = factory;
            _upn = upn;
            _externalIPProber = externalIPProber;
        }

        public DeviceConfigRequest Build(MasterConfig masterConfig)
        {
            DeviceConfigRequest.Parameters.LocationParam locationParam = null;
            // A null or empty location name leaves Location null in the request, so no empty name
            // is sent.
            if (false == string.IsNullOrEmpty(masterConfig.LocationName))
            {
                locationParam = new DeviceConfigRequest.Parameters.LocationParam()
                {
                    Name = masterConfig.LocationName
                };
            }

            // add detail argument
            var extraInfoBuilder = new ExtraInfoBuilder(_factory, _externalIPProber);
            // The builder is created on every call, so host details such as NICs and public IPs
            // are collected fresh each time.
            var extraInfo = extraInfoBuilder.BuildExtra();
            logger.Debug("extra: os = {0}, nics = {1}, ip = {2}", extraInfo.OS, extraInfo.Nics, extraInfo.PublicIPs);

            // add UPN argument
            DeviceConfigRequest.Parameters.UserParam userParam = null;
            var userUtil = _factory.GetUserUtil();

            if(_upn != null)
            {
                var myname = userUtil.GetCurrentUsername()?.Split('\\').Last();
                userParam = new DeviceConfigRequest.Parameters.UserParam()
                {
                    Email = _upn,
                    Name = myname
                };
            }
            else
            {
                logger.Warn("UPN is null, do not generate user node.");
            }

            // The version comes from ConfigurationGrabber.dll in the entry assembly's directory,
            // not from this assembly; if that file is absent, LoadFile throws and Build fails.
            var fullname = Assembly.LoadFile(
                Path.Combine(
                    Path.GetDirectoryName(Assembly.GetEntryAssembly().Location), 
                    "ConfigurationGrabber.dll"
                    )).GetName();

            var version = string.Format("{0}.{1}.{2}", fullname.Version.Major, fullname.Version.Minor, fullname.Version.Build);
            logger.Debug("DLL version: {0}", fullname.Version);

            // final assembly
            var deviceConfigRequest = new DeviceConfigRequest()
            {
                JsonRpc = "2.0",
                Method = "device_configure",
                ID = random.Next(65535),
                Params = new DeviceConfigRequest.Parameters()
                {
                    Device = new DeviceConfigRequest.Parameters.DeviceParam()
                    {
                        Key = masterConfig.DeviceKey,
                        Version = version
                    },
                    Location = locationParam,
                    Extra = extraInfo,
                    User = userParam
                }
            };
            // The ID comes from random.Next(65535), so it lies between 0 and 65534 and can repeat
            // across calls.
            return deviceConfigRequest;
        }
    } // end of class
}
