/*
 * Windows implementation of SystemUtilFactory; each call returns a new NetworkUtilWindows or
 * UserUtilWindows instance rather than a shared one.
 */
using NLog;

namespace OtgCommon.SystemUtil
{
    public class SystemUtilFactoryWindows : SystemUtilFactory
    {
        private static ILogger logger = LogManager.GetCurrentClassLogger();

        public NetworkUtil GetNetworkUtil()
        {
            logger.Debug("Returning NetworkUtilWindows");
            return new NetworkUtilWindows();
        }

        public UserUtil GetUserUtil()
        {
            logger.Debug("Returning UserUtilWindows");
            return new UserUtilWindows();
        }
    }
}
