using System.Threading.Tasks;

namespace ConfigurationGrabber.Unbound
{
    /// <summary>
    /// Controls the local Unbound resolver service and its runtime settings.
    /// </summary>
    public interface UnboundControl
    {
        /// <summary>
        /// Reload and the setters are asynchronous, while the service state methods below block and
        /// report success as a bool.
        /// </summary>
        Task Reload();
        /// <summary>
        /// Sets the EDNS tag the resolver attaches to its queries.
        /// </summary>
        Task SetEDnsTag(string eDnsTag);
        /// <summary>
        /// Sets the internal address the resolver reports.
        /// </summary>
        Task SetInternalIP(string internalIp);

        /// <summary>
        ///     Returns true if the service is running
        /// </summary>
        bool IsServiceRunning();

        /// <summary>
        ///     Starts the service. Returns true if the operation succeeds, false otherwise.
        /// </summary>
        bool StartService();

        /// <summary>
        ///     Restarts the service. Starts the service if it isn't running already.
        ///     Returns true if the operation succeeds, false otherwise.
        /// </summary>
        bool RestartService();
    }
}
