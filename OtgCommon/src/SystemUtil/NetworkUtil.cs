/*
 * Abstraction over the OS-specific query that lists network adapters.
 */
using OtgCommon.JsonObjects;

namespace OtgCommon.SystemUtil
{
    public interface NetworkUtil
    {
        NetworkAdapterInformation[] GetNetworkAdapterInformation();
    } // end of interface
}
