/*
 * Decides whether the server may open an outbound connection to a host or address, refusing
 * internal, reserved and metadata destinations. CheckOutboundAddress judges one IP: it first
 * unwraps an IPv4 address embedded in an IPv6 form, then refuses the always-blocked ranges, then
 * refuses the restricted private ranges unless AllowedInternalNetworks contains the address.
 * CheckOutboundHost resolves a name and applies that check to every result.
 * ConnectToAllowedAddress does the same inside a SocketsHttpHandler connect callback and then
 * connects to exactly the addresses it checked.
 */
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;

using Codice.LogWrapper;

namespace Codice.CM.Server.Net
{
    public static class CheckOutboundAddress
    {
        public static bool IsBlocked(IPAddress address, AllowedInternalNetworks allowed)
        {
            // A dual-stack 'https://[::ffff:10.0.0.1]/' resolves as IPv6 yet
            // reaches the IPv4 host, so judge the embedded IPv4.
            IPAddress embedded;

            if (TryGetEmbeddedIPv4(address, out embedded))
                address = embedded;

            if (IsAlwaysBlocked(address))
                return true;

            if (!IsRestricted(address))
                return false;

            return !allowed.Contains(address);
        }

        // Never reached, whatever the allow list says.
        static bool IsAlwaysBlocked(IPAddress address)
        {
            if (address.AddressFamily == AddressFamily.InterNetworkV6)
                return address.IsIPv6LinkLocal ||
                    address.Equals(AwsIPv6MetadataAddress);

            // Any address family other than IPv4 and IPv6 is refused outright.
            if (address.AddressFamily != AddressFamily.InterNetwork)
                return true;

            // For IPv4 this yields four bytes in network order, so bytes[0] is the first octet of
            // the dotted quad.
            byte[] bytes = address.GetAddressBytes();

            // Link-local, covering the cloud instance metadata address.
            if (bytes[0] == 169 && bytes[1] == 254)
                return true;

            // The class E reserved range and the multicast and broadcast addresses.
            return bytes[0] >= 224;
        }

        // An administrator can opt in to these through the allow list.
        static bool IsRestricted(IPAddress address)
        {
            // Checked before the family split so both 127.x.x.x and `::1` land here; `::1` reaches
            // this point as IPv6 because IsIPv4Compatible leaves it alone.
            if (IPAddress.IsLoopback(address))
                return true;

            if (address.AddressFamily == AddressFamily.InterNetworkV6)
                return address.IsIPv6SiteLocal ||
                    address.IsIPv6UniqueLocal ||
                    address.Equals(IPAddress.IPv6Any);

            // IsBlocked has already refused other families in IsAlwaysBlocked, so in practice this
            // line only sees IPv4.
            if (address.AddressFamily != AddressFamily.InterNetwork)
                return false;

            byte[] bytes = address.GetAddressBytes();

            // 0.0.0.0/8
            if (bytes[0] == 0)
                return true;

            // 10.0.0.0/8
            if (bytes[0] == 10)
                return true;

            // 172.16.0.0/12
            if (bytes[0] == 172 && bytes[1] >= 16 && bytes[1] <= 31)
                return true;

            // 192.168.0.0/16
            if (bytes[0] == 192 && bytes[1] == 168)
                return true;

            // 192.0.0.0/24
            if (bytes[0] == 192 && bytes[1] == 0 && bytes[2] == 0)
                return true;

            // 198.18.0.0/15, which also covers 198.19.255.254
            if (bytes[0] == 198)
            {
                if (bytes[1] == 18 || bytes[1] == 19)
                    return true;
            }

            // 100.64.0.0/10 (shared address space)
            return bytes[0] == 100 && bytes[1] >= 64 && bytes[1] <= 127;
        }

        /// <summary>
        /// Returns false with embedded set to null when there is nothing to unwrap, and the caller
        /// then keeps the original address.
        /// </summary>
        static bool TryGetEmbeddedIPv4(IPAddress address, out IPAddress embedded)
        {
            embedded = null;

            // A dotted-quad literal stays IPv4, so one form cannot differ in class.
            if (address.AddressFamily != AddressFamily.InterNetworkV6)
                return false;

            // `::ffff:<ipv4>`
            if (address.IsIPv4MappedToIPv6)
            {
                embedded = address.MapToIPv4();
                return true;
            }

            byte[] bytes = address.GetAddressBytes();

            if (!IsNat64Prefix(bytes) && !IsIPv4Compatible(bytes))
                return false;

            embedded = new IPAddress(new byte[] { bytes[12], bytes[13], bytes[14], bytes[15] });
            return true;
        }

        // AWS's alternative metadata address, `fd00:ec2::254`. Unlike
        // `169.254.169.254`, IPAddress.IsIPv6UniqueLocal accepts it.
        static readonly IPAddress AwsIPv6MetadataAddress = IPAddress.Parse("fd00:ec2::254");

        // `64:ff9b::/96` (RFC 6052), the NAT64 well-known prefix. It covers
        // none of the always-blocked or restricted ranges checked above.
        static bool IsNat64Prefix(byte[] bytes)
        {
            if (bytes[0] != 0 || bytes[1] != 100 || bytes[2] != 255 || bytes[3] != 155)
                return false;

            // The remaining bytes of the 96-bit prefix must all be zero.
            for (int i = 4; i < 12; i++)
            {
                if (bytes[i] != 0)
                    return false;
            }

            return true;
        }

        // `::<ipv4>`, the deprecated RFC 4291 IPv4-compatible form. `::` and
        // `::1` are excluded so loopback and the unspecified address keep
        // being judged as IPv6.
        static bool IsIPv4Compatible(byte[] bytes)
        {
            for (int i = 0; i < 12; i++)
            {
                if (bytes[i] != 0)
                    return false;
            }

            // With `::1` only byte 15 is set, to 1, so this returns false and the address stays
            // IPv6; `::a00:1` returns true and is judged as 10.0.0.1.
            return bytes[12] != 0 || bytes[13] != 0 || bytes[14] != 0 ||
                (bytes[15] != 0 && bytes[15] != 1);
        }
    }

    public static class CheckOutboundHost
    {
        public static bool IsBlocked(
            string host,
            AllowedInternalNetworks allowedInternalNetworks)
        {
            IPAddress[] addresses;

            try
            {
                // Any resolution failure counts as blocked, so a name that cannot be checked is
                // never allowed.
                addresses = Dns.GetHostAddresses(host);
            }
            catch (System.Exception)
            {
                return true;
            }

            // An empty answer is likewise refused, since there is no address to judge.
            if (addresses.Length == 0)
                return true;

            // A single blocked address refuses the whole host, because a later connection could
            // reach any of them.
            for (int i = 0; i < addresses.Length; i++)
            {
                if (CheckOutboundAddress.IsBlocked(
                        addresses[i], allowedInternalNetworks))
                {
                    mLog.WarnFormat(
                        "Refused the outbound host '{0}': it resolves to {1}",
                        host,
                        addresses[i]);

                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// This logger shares its name with the one in ConnectToAllowedAddress, so refusals from
        /// both classes are logged under one name.
        /// </summary>
        static readonly ILog mLog =
            LogManager.GetLogger("CheckOutboundAddress");
    }

    public static class ConnectToAllowedAddress
    {
        public static async ValueTask<Stream> ConnectAsync(
            SocketsHttpConnectionContext context,
            AllowedInternalNetworks allowedInternalNetworks,
            CancellationToken ct)
        {
            DnsEndPoint endPoint = context.DnsEndPoint;

            // Unlike CheckOutboundHost, resolution errors and cancellation propagate to the caller
            // instead of being turned into a result.
            IPAddress[] addresses = await Dns.GetHostAddressesAsync(
                    endPoint.Host, ct).ConfigureAwait(false);

            foreach (IPAddress address in addresses)
            {
                if (CheckOutboundAddress.IsBlocked(
                        address, allowedInternalNetworks))
                {
                    mLog.WarnFormat(
                        "Refused a connection to '{0}': it resolves to {1}",
                        endPoint.Host,
                        address);

                    // Throwing here aborts the connection attempt before any socket exists, so
                    // nothing needs cleaning up.
                    throw new SocketException(
                        (int)SocketError.AccessDenied);
                }
            }

            Socket socket = new Socket(
                SocketType.Stream, ProtocolType.Tcp);

            // Disables Nagle's algorithm so small request writes are sent without delay.
            socket.NoDelay = true;

            try
            {
                // Connecting to the array that was just checked, rather than to the host name,
                // prevents a second DNS lookup from returning an address that was never checked.
                await socket.ConnectAsync(
                    addresses, endPoint.Port, ct).ConfigureAwait(false);

                // With ownsSocket set, disposing the returned stream also closes the socket, so
                // the caller takes over its lifetime.
                return new NetworkStream(socket, ownsSocket: true);
            }
            catch
            {
                // On failure or cancellation no stream owns the socket yet, so it is disposed here
                // before the exception is rethrown.
                socket.Dispose();
                throw;
            }
        }

        static readonly ILog mLog =
            LogManager.GetLogger("CheckOutboundAddress");
    }
}
