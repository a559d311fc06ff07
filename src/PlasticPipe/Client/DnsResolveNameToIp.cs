/*
 * Resolves host names to an IPv4 address and caches the results per instance, with host keys
 * compared case-insensitively. Resolve answers from the cache, or resolves and stores the result;
 * IpChanged re-resolves a cached host and replaces the entry when the address differs. DoResolve
 * returns literal IP strings without a lookup and falls back to loopback when the machine's own
 * name cannot be looked up. Otherwise it takes the first IPv4 entry that DNS returns.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;

using Codice.LogWrapper;

namespace PlasticPipe.Client
{
    public class DnsResolveNameToIp
    {
        public IPAddress Resolve(string host)
        {
            IPAddress address;

            lock (mResolved)
            {
                if (mResolved.TryGetValue(host, out address))
                    return address;
            }

            // Resolution runs outside the lock so a slow lookup does not block other hosts; if two
            // threads race, the first stored address stays cached and each thread returns its own
            // result.
            address = DoResolve(host);

            lock (mResolved)
            {
                if (!mResolved.ContainsKey(host))
                    mResolved.Add(host, address);
            }

            return address;
        }

        public bool IpChanged(string host)
        {
            IPAddress initialAddress;

            lock (mResolved)
            {
                // A host never resolved through Resolve has nothing to compare against, so it
                // counts as unchanged.
                if (!mResolved.TryGetValue(host, out initialAddress))
                    return false;
            }

            IPAddress newAddress;
            try
            {
                newAddress = DoResolve(host);
            }
            catch (PlasticDnsSocketException ex)
            {
                mLog.WarnFormat("Can't resolve again DNS for host {0}. {1}", host, ex.Message);
                // A failed re-lookup keeps the cached address and reports no change; other
                // exceptions from DoResolve still propagate.
                return false;
            }

            if (newAddress.Equals(initialAddress))
                return false;

            lock (mResolved)
            {
                mResolved[host] = newAddress;
            }

            return true;
        }

        static IPAddress DoResolve(string host)
        {
            IPAddress ipAddress;
            if (IPAddress.TryParse(host, out ipAddress))
                return ipAddress;

            int dnsResolveStart = Environment.TickCount;

            IPHostEntry ipInfo;
            try
            {
                ipInfo = Dns.GetHostEntry(host);
            }
            catch (SocketException ex)
            {
                if (string.Equals(host, Environment.MachineName, StringComparison.OrdinalIgnoreCase))
                    return IPAddress.Loopback;

                mLog.ErrorFormat("Can't obtain DNS entry for {0}. {1}", host, ex.Message);
                throw new PlasticDnsSocketException(
                    string.Format("Can't resolve DNS entry for {0}", host), ex.SocketErrorCode);
            }

            if (ipInfo.AddressList.Length == 0)
                throw new Exception("Can't get an IP for" + host);

            foreach (IPAddress address in ipInfo.AddressList)
            {
                // Non-IPv4 addresses are skipped; if none is IPv4, ipAddress stays null and the
                // check below throws.
                if (address.AddressFamily != AddressFamily.InterNetwork)
                    continue;

                ipAddress = address;
                break;
            }

            mLog.DebugFormat(
                "DNS resolve {0} -> {1} took {2} ms",
                host,
                ipAddress,
                Environment.TickCount - dnsResolveStart);

            if (ipAddress == null)
                throw new Exception("Can't get a valid IP for " + host);

            return ipAddress;
        }

        static readonly ILog mLog =
            LogManager.GetLogger("ConnectionCreator");

        Dictionary<string, IPAddress> mResolved =
            new Dictionary<string, IPAddress>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// SocketException builds its message from the error code, so this subclass keeps the code
        /// and overrides Message with its own text.
        /// </summary>
        public class PlasticDnsSocketException : SocketException
        {
            internal PlasticDnsSocketException(string message, SocketError error) : base((int)error)
            {
                mMessage = message;
            }

            public override string Message
            {
                get { return mMessage; }
            }

            string mMessage;
        }
    }
}
