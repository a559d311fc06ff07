using System;
using System.Net;
using System.Net.Sockets;

using Codice.LogWrapper;

namespace Codice.CM.Server.Net
{
    // Whether a destination address may be connected to.
    public sealed class AllowedInternalNetworks
    {
        // Allows nothing.
        public static readonly AllowedInternalNetworks None =
            new AllowedInternalNetworks(new System.Collections.Generic.List<Entry>(0));

        // The comma-separated networks the address is allowed to sit on. Each
        // entry is either a network address in cidr notation ("10.0.0.0/24",
        // "fd00::/8") or a bare address ("10.1.2.3", "fd12::1"), which only
        // matches that address. Entries that are not valid are skipped with a
        // warning rather than widening what gets allowed.
        public static AllowedInternalNetworks Parse(string config)
        {
            // Null, empty or blank config allows nothing, the same as None.
            if (string.IsNullOrWhiteSpace(config))
                return None;

            string[] items = config.Split(
                new char[] { ',' },
                StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);

            var entries = new System.Collections.Generic.List<Entry>(items.Length);

            foreach (string item in items)
            {
                if (TryParseEntry(item, out Entry entry))
                {
                    entries.Add(entry);
                    continue;
                }

                mLog.WarnFormat(
                    "Ignoring invalid allowed internal network '{0}'", item);
            }

            return new AllowedInternalNetworks(entries);
        }

        // True when the address sits on one of the allowed networks.
        public bool Contains(IPAddress address)
        {
            foreach (Entry entry in mEntries)
            {
                if (entry.Contains(address))
                    return true;
            }

            return false;
        }

        AllowedInternalNetworks(System.Collections.Generic.List<Entry> entries)
        {
            mEntries = entries;
        }

        static bool TryParseEntry(string item, out Entry entry)
        {
            entry = default(Entry);

            string[] parts = item.Split('/');
            if (parts.Length > 2)
                return false;

            if (!IPAddress.TryParse(parts[0], out IPAddress address))
                return false;

            byte[] bytes = address.GetAddressBytes();
            // 32 bits for IPv4 and 128 for IPv6; a missing prefix defaults to this value, so a
            // bare address matches only itself.
            int maxBits = bytes.Length * 8;
            int prefixBits = maxBits;

            if (parts.Length == 2)
            {
                if (!int.TryParse(parts[1], out prefixBits)
                    || prefixBits < 0
                    || prefixBits > maxBits)
                    return false;
            }

            entry = new Entry(address.AddressFamily, bytes, prefixBits);
            return true;
        }

        // An entry is allowed on an address of the same family when their first
        // mPrefixBits bits match; a bare address is a prefix as long as there
        // are bits in the address, so it only ever matches that exact address.
        readonly struct Entry
        {
            internal Entry(AddressFamily family, byte[] network, int prefixBits)
            {
                mFamily = family;
                mNetwork = network;
                mPrefixBits = prefixBits;
            }

            public bool Contains(IPAddress address)
            {
                // IPv4 and IPv6 never match each other, so an IPv4-mapped IPv6 address does not
                // match an IPv4 entry.
                if (address.AddressFamily != mFamily)
                    return false;

                byte[] bytes = address.GetAddressBytes();
                if (bytes.Length != mNetwork.Length)
                    return false;

                // With prefix 20, wholeBytes is 2 and remainingBits is 4, so the third byte is
                // compared under the mask 0xF0.
                int wholeBytes = mPrefixBits / 8;
                for (int i = 0; i < wholeBytes; i++)
                {
                    if (bytes[i] != mNetwork[i])
                        return false;
                }

                int remainingBits = mPrefixBits % 8;
                // A prefix of 0 compares nothing and matches every address of the family; a
                // full-length prefix also returns here, so bytes[wholeBytes] is never read past
                // the end.
                if (remainingBits == 0)
                    return true;

                // The int shift keeps bits above 0xFF, but they are cleared by the AND with a byte
                // value.
                int mask = 0xFF << (8 - remainingBits);
                return (bytes[wholeBytes] & mask) == (mNetwork[wholeBytes] & mask);
            }

            readonly AddressFamily mFamily;
            readonly byte[] mNetwork;
            readonly int mPrefixBits;
        }

        readonly System.Collections.Generic.List<Entry> mEntries;

        static readonly ILog mLog = LogManager.GetLogger("CheckOutboundAddress");
    }
}
