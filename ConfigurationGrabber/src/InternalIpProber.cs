/*
 * Declares an asynchronous string-array lookup and a synchronous IP address list lookup.
 */
using System.Collections.Generic;
using System.Net;
using System.Threading.Tasks;

namespace ConfigurationGrabber
{
    interface InternalIpProber
    {
        Task<string[]> GetInternalIPs();

        List<IPAddress> DoGetInternalIPs();
    }
}
