using System;
using System.Threading.Tasks;

namespace ConfigurationGrabber
{
    /// <summary>
    /// Host-level actions the grabber can trigger.
    /// </summary>
    interface SystemOperations
    {
        /// <summary>
        /// Shutdown the system.
        /// </summary>
        Task Shutdown();

        /// <summary>
        /// Uninstall the system.
        /// </summary>
        Task Uninstall();

        /// <summary>
        /// Upgrade the system.
        /// </summary>
        Task<bool> Upgrade(string url, string args, Version version);
    }
}
