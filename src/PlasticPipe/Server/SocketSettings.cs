/*
 * Applies configured timeouts and buffer sizes to either a .NET Socket or a UdtSocket. The public
 * fields hold the values. ApplyToSocket and ApplyToUdtSocket first set linger, then pass each
 * value through a nested helper. That helper skips -1, writes the option, reads it back, and logs
 * at debug level when the socket reports something other than what was requested.
 */
namespace PlasticPipe.Server
{
    using System.Net.Sockets;

    using Codice.LogWrapper;

    using PlasticPipe.Udt;
    using PlasticPipe.Udt.Internal;

    public class SocketSettings
    {
        /// <summary>
        /// For the Socket path the timeouts are in milliseconds, as the Socket properties expect. A
        /// -1 in any of these four fields means the option is left at the socket's default.
        /// </summary>
        public int ReceiveTimeout = 10000;
        public int SendTimeout = -1;
        public int ReceiveBufferSize = -1;
        public int SendBufferSize = -1;

        static class SetSocketOption
        {
            internal enum Option
            {
                SendTimeout, ReceiveTimeout, SendBufferSize, ReceiveBufferSize
            };

            /// <summary>
            /// The read-back right after each write catches a value the socket stores differently
            /// from the request. A mismatch is only logged at debug level and the method still
            /// returns normally.
            /// </summary>
            internal static void Set(Socket socket, Option option, int value)
            {
                // -1 is the "not configured" marker, so nothing is written and nothing is logged.
                if (value == -1)
                    return;

                int setValue = -1;

                switch (option)
                {
                    case Option.SendTimeout:
                        socket.SendTimeout = value;
                        setValue = socket.SendTimeout;
                        break;

                    case Option.ReceiveTimeout:
                        socket.ReceiveTimeout = value;
                        setValue = socket.ReceiveTimeout;
                        break;

                    case Option.SendBufferSize:
                        socket.SendBufferSize = value;
                        setValue = socket.SendBufferSize;
                        break;

                    case Option.ReceiveBufferSize:
                        socket.ReceiveBufferSize = value;
                        setValue = socket.ReceiveBufferSize;
                        break;
                }

                if (setValue != value)
                    mLog.DebugFormat(
                        "Error setting {0} to socket. Tried to set {1} but value is {2}", option.ToString(), value,
                        setValue);
            }

            static readonly ILog mLog = LogManager.GetLogger("PlasticPipe");
        }

        static class SetUdtSocketOption
        {
            internal enum Option
            {
                SendTimeout, ReceiveTimeout, SendBufferSize, ReceiveBufferSize
            };

            /// <summary>
            /// Same write-then-read-back scheme as the Socket helper, using the UDT option codes;
            /// each option is queried immediately after it is set, so the log shows what the UDT
            /// socket actually holds.
            /// </summary>
            internal static void Set(UdtSocket socket, Option option, int value)
            {
                if (value == -1)
                    return;

                int setValue = -1;

                switch (option)
                {
                    case Option.SendTimeout:
                        socket.SetSocketOption(UDTOpt.UDT_SNDTIMEO, value);
                        setValue = socket.GetSocketOption(UDTOpt.UDT_SNDTIMEO);
                        break;

                    case Option.ReceiveTimeout:
                        socket.SetSocketOption(UDTOpt.UDT_RCVTIMEO, value);
                        setValue = socket.GetSocketOption(UDTOpt.UDT_RCVTIMEO);
                        break;

                    case Option.SendBufferSize:
                        socket.SetSocketOption(UDTOpt.UDT_SNDBUF, value);
                        setValue = socket.GetSocketOption(UDTOpt.UDT_SNDBUF);
                        break;

                    case Option.ReceiveBufferSize:
                        socket.SetSocketOption(UDTOpt.UDT_RCVBUF, value);
                        setValue = socket.GetSocketOption(UDTOpt.UDT_RCVBUF);
                        break;
                }

                if (setValue != value)
                    mLog.DebugFormat(
                        "Error setting {0} to socket. Tried to set {1} but value is {2}", option.ToString(), value,
                        setValue);
            }

            static readonly ILog mLog = LogManager.GetLogger("PlasticPipe");
        }

        internal static void ApplyToSocket(Socket socket, SocketSettings socketSettings)
        {
            // Sets the TCP-level Debug option to 1 before anything else; unlike the four settings
            // below, its result is not read back.
            socket.SetSocketOption(SocketOptionLevel.Tcp, SocketOptionName.Debug, 1);

            // Linger enabled with a zero timeout makes Close reset the connection at once and
            // discard unsent data instead of waiting for it to drain.
            LingerOption lingerSetup = new LingerOption(true, 0);
            socket.SetSocketOption(
                SocketOptionLevel.Socket, SocketOptionName.Linger, lingerSetup);

            // Each of the four settings is applied independently, so a -1 in one does not stop the
            // others from being applied.
            SetSocketOption.Set(
                socket, SetSocketOption.Option.SendTimeout,
                socketSettings.SendTimeout);

            SetSocketOption.Set(
                socket, SetSocketOption.Option.ReceiveTimeout,
                socketSettings.ReceiveTimeout);

            SetSocketOption.Set(
                socket, SetSocketOption.Option.SendBufferSize,
                socketSettings.SendBufferSize);

            SetSocketOption.Set(
                socket, SetSocketOption.Option.ReceiveBufferSize,
                socketSettings.ReceiveBufferSize);
        }

        internal static void ApplyToUdtSocket(UdtSocket socket, SocketSettings socketSettings)
        {
            // Same zero-timeout linger as the TCP path, applied through the UDT socket's own
            // setter; the TCP Debug option has no counterpart here.
            LingerOption lingerSetup = new LingerOption(true, 0);
            socket.SetLingerOption(lingerSetup);

            SetUdtSocketOption.Set(
                socket, SetUdtSocketOption.Option.SendTimeout,
                socketSettings.SendTimeout);

            SetUdtSocketOption.Set(
                socket, SetUdtSocketOption.Option.ReceiveTimeout,
                socketSettings.ReceiveTimeout);

            SetUdtSocketOption.Set(
                socket, SetUdtSocketOption.Option.SendBufferSize,
                socketSettings.SendBufferSize);

            SetUdtSocketOption.Set(
                socket, SetUdtSocketOption.Option.ReceiveBufferSize,
                socketSettings.ReceiveBufferSize);
        }
    }
}
