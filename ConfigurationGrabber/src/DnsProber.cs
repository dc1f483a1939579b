/*
 * Declares one asynchronous member returning a list of IP addresses.
 */
using System.Collections.Generic;
using System.Net;
using System.Threading.Tasks;

namespace ConfigurationGrabber
{
    interface DnsProber
    {
        Task<List<IPAddress>> GetDns();
    }
}
