/*
 * Decides whether a client IP address is on an ignore list read from a plain-text file in the
 * server directory. Build reads the file's cleaned lines through Read, puts lines without a slash
 * into an exact-address set and turns "address/prefix" lines into Subnet objects. Contains checks
 * the exact set first and then each subnet in file order. The parsed set and list are fixed once
 * built.
 */
using System.Net;
using System.Collections.Generic;
using System.IO;
using System;

using Codice.LogWrapper;

namespace Codice.CM.Server.IgnoreTraffic
{
    public class IgnoreTrafficLog
    {
        private readonly HashSet<IPAddress> mIps;
        private readonly List<Subnet> mSubnets;

        private const string IGNORE_TRAFFIC_LOG_CONFIG_FILE = "ignoretrafficlog.conf";

        private IgnoreTrafficLog(
            HashSet<IPAddress> ips,
            List<Subnet> subnets)
        {
            mIps = ips;
            mSubnets = subnets;
        }

        /// <summary>
        /// Uses the default file name in the server directory; the public overload takes any path.
        /// </summary>
        internal static IgnoreTrafficLog Build()
        {
            string configFilePath =
                Path.Combine(
                    ServerPath.Get(),
                    IGNORE_TRAFFIC_LOG_CONFIG_FILE);

            return Build(configFilePath);
        }

        public static IgnoreTrafficLog Build(string path)
        {
            string translatedPath = Path.Combine(path);

            // Gets an empty list when the file is missing, so the result then matches no address.
            List<string> lines = Read.ReadCleanLines(translatedPath);

            HashSet<IPAddress> ips = new HashSet<IPAddress>();
            List<Subnet> subnets = new List<Subnet>();

            foreach (string line in lines)
            {
                // Line without subnet
                if (!line.Contains('/'))
                {
                    // A plain line that is not a valid address is dropped without a log entry,
                    // unlike a bad subnet line.
                    if (IPAddress.TryParse(line, out IPAddress ip))
                        ips.Add(ip);

                    continue;
                }

                // Line with subnet
                string[] entrylines =
                    line.Split(
                        ['/'],
                        StringSplitOptions.RemoveEmptyEntries
                        | StringSplitOptions.TrimEntries);

                if (entrylines.Length >= 2
                    && IPAddress.TryParse(entrylines[0], out IPAddress subnetIp)
                    && int.TryParse(entrylines[1], out int mask)
                    && mask >= 0 && mask <= 32)
                {
                    subnets.Add(
                        new Subnet(
                            subnetIp,
                            mask
                        )
                    );
                }
                else
                {
                    mLog.ErrorFormat(
                        "The line '{0}' couldn't be parsed as subnet.",
                        line);
                }
            }

            return new IgnoreTrafficLog(ips, subnets);
        }

        /// <summary>
        /// Returns false for null; otherwise a set hit returns before the linear subnet scan.
        /// </summary>
        public bool Contains(IPAddress ip)
        {
            if (ip == null)
                return false;

            if (mIps.Contains(ip))
                return true;

            foreach (Subnet subnet in mSubnets)
            {
                if (subnet.Contains(ip))
                    return true;
            }

            return false;
        }

        /// <summary>
        /// Skips lines starting with "#" or "//" and blank lines, trimming each line first.
        /// </summary>
        static class Read
        {
            internal static List<string> ReadCleanLines(string path)
            {
                List<string> lines = new List<string>();

                // A missing file is logged and yields an empty list rather than an exception.
                if (!File.Exists(path))
                {
                    mLog.ErrorFormat(
                        "No ignoretrafficlog file configured '{0}'.",
                        path);

                    return lines;
                }

                try
                {
                    using (TextReader reader = new StreamReader(path))
                    {
                        string line;
                        while ((line = reader.ReadLine()) != null)
                        {
                            line = line.Trim();

                            if (line.StartsWith("#") ||
                                line.StartsWith("//") ||
                                line == string.Empty
                            )
                                continue;

                            lines.Add(line);
                        }

                        return lines;
                    }
                }
                catch (Exception ex)
                {
                    // Lines read before the failure stay in the list, so a partial list can be
                    // returned.
                    mLog.ErrorFormat(
                        "Error reading the ignoretrafficlog file '{0}'. Error: {1} ",
                        path, ex.Message);

                    mLog.DebugFormat(
                        "Stack trace:{0}{1}",
                        Environment.NewLine,
                        ex.StackTrace);

                    return lines;
                }
            }
        }

        static readonly ILog mLog = LogManager.GetLogger("ignoretrafficlog");
    }

    internal class Subnet
    {
        internal Subnet(IPAddress ip, int mask)
        {
            // The mask below is built with the same byte count as this address.
            mIPBytes = ip.GetAddressBytes();
            mMask = CreateMask(mIPBytes.Length, mask);
        }

        /// <summary>
        /// Compares the masked bytes and stops at the first zero mask byte, since later bytes carry
        /// no prefix bits. For a /0 prefix the mask is all zero, so the loop never runs and every
        /// address matches.
        /// </summary>
        internal bool Contains(IPAddress address)
        {
            byte[] addressBytes = address.GetAddressBytes();

            for (int v = 0;
                v < mIPBytes.Length && mMask[v] != 0;
                v++
            )
            {
                if ((mIPBytes[v] & mMask[v])
                    != (addressBytes[v] & mMask[v]))
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// A prefix of 20 on 4 bytes fills two bytes with 0xFF, leaving 4 bits, so the third byte
        /// is (byte)(0xFF &lt;&lt; 4) = 0xF0, giving FF FF F0 00.
        /// </summary>
        private static byte[] CreateMask(int iplength, int prefixLength)
        {
            byte[] retVal = new byte[iplength];
            int bits = prefixLength;
            int bytes = 0;

            while (bits >= 8)
            {
                retVal[bytes] = 0xFF;
                bytes++;
                bits -= 8;
            }

            // Runs only for a partial byte. An exact multiple of 8 leaves bits at 0, so it never
            // writes past the array.
            if (bits > 0)
            {
                retVal[bytes] = (byte)(0xFF << (8 - bits));
            }

            return retVal;
        }

        private readonly byte[] mIPBytes;
        private readonly byte[] mMask;

        // Example: support both IP like 0.0.0.0 and 0.0.0.0/0
        // https://stackoverflow.com/questions/10796499/c-sharp-code-to-check-ip-address-is-within-a-range-of-255-possible-xxx-xxx-xxx


    }
}
