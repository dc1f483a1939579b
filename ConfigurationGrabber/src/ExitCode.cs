/*
 * Enumerates numbered outcomes, with Success as 0.
 */
namespace ConfigurationGrabber
{
    internal enum ExitCode
    {
        Success = 0,

        ServerError = 1,
        DistributionFailed = 2,
        ActionFailed = 3,
        IsAlreadyRunning = 4,

        /// <summary>
        /// Implicit values continue from 4, so this is 5 and DeviceConfigValidationError is 9.
        /// </summary>
        NetworkFailed,
        InvalidParameter,
        FailedToLoadMasterConfig,
        AbortedDueToSuspendEvent,
        DeviceConfigValidationError,
    }
}
