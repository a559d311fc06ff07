using System;
using System.Net;

namespace PlasticPipe.Server
{
    /// <summary>
    /// Safely returns the hostname to use when binding a TCP listener. 
    /// Returning IPAddress.Any (a.k.a. 0.0.0.0) binds the listener to all the
    /// network interfaces, but there's a bug in xp and w2003 that provokes a crash
    /// so we'll use hostname instead if possible. If not possible, we'll keep IPAddress.Any.
    /// </summary>
    internal static class SafeGetHostName
    {
        internal static string Get()
        {
            string localHost = null;

            try
            {
                localHost = Dns.GetHostEntry(IPAddress.Any).HostName;

                IPAddress testTryParseHostname;

                //It may happen that the returned hostname is a valid IP address instead of a real host name (i.e. On Linux boxes configured to return the IP address 
                //as the PC name).
                //It's not completely correct to discard it entirely but if we want to keep using Dns.GetHostEntry we need a valid host name and not an IP (shouldn't happen 
                //in general).
                if (IPAddress.TryParse(localHost, out testTryParseHostname))
                    localHost = null;
            }
            catch
            {
            }

            if (localHost == null || localHost == "")
                localHost = System.Environment.MachineName;

            return localHost;
        }
    }
}
