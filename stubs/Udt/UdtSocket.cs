// Stand-in for the UDT engine (a reliable transport over UDP, with its send and receive queues),
// which is not part of this tree. It keeps the socket calls the UDT listener and streams make,
// and carries the byte stream over a TCP socket on the configured port, so an endpoint of type
// Udt serves the plastic protocol. It does not speak the UDT wire protocol.
using System;
using System.Net;
using System.Net.Sockets;

namespace PlasticPipe.Udt
{
    public class UdtSocket
    {
        /// <summary>
        /// The socket type argument is ignored and a TCP stream socket is made, whereas the UDT
        /// library creates a UDT socket of the type given, stream or datagram.
        /// </summary>
        public UdtSocket(AddressFamily addressFamily, SocketType socketType)
        {
            mSocket = new Socket(addressFamily, SocketType.Stream, ProtocolType.Tcp);
        }

        UdtSocket(Socket socket)
        {
            mSocket = socket;
        }

        public IPEndPoint RemoteEndPoint
        {
            get { return mSocket.RemoteEndPoint as IPEndPoint; }
        }

        public IPEndPoint LocalEndPoint
        {
            get { return mSocket.LocalEndPoint as IPEndPoint; }
        }

        public void EnableSoReusePort()
        {
            mSocket.SetSocketOption(
                SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
        }

        public void Bind(IPEndPoint endPoint)
        {
            mSocket.Bind(endPoint);
        }

        public void Listen(int backlog)
        {
            mSocket.Listen(backlog);
        }

        public UdtSocket Accept()
        {
            return new UdtSocket(mSocket.Accept());
        }

        public bool IsConnected()
        {
            return mSocket.Connected;
        }

        public int Receive(byte[] buffer, int offset, int count)
        {
            return mSocket.Receive(buffer, offset, count, SocketFlags.None);
        }

        public IAsyncResult BeginReceive(
            byte[] buffer, int offset, int count, AsyncCallback callback, object state)
        {
            return mSocket.BeginReceive(buffer, offset, count, SocketFlags.None, callback, state);
        }

        public int EndReceive(IAsyncResult asyncResult)
        {
            return mSocket.EndReceive(asyncResult);
        }

        public void Send(byte[] buffer, int offset, int count)
        {
            int sent = 0;
            while (sent < count)
                sent += mSocket.Send(buffer, offset + sent, count - sent, SocketFlags.None);
        }

        public IAsyncResult BeginSend(
            byte[] buffer, int offset, int count, AsyncCallback callback, object state)
        {
            return mSocket.BeginSend(buffer, offset, count, SocketFlags.None, callback, state);
        }

        public void EndSend(IAsyncResult asyncResult)
        {
            mSocket.EndSend(asyncResult);
        }

        public void SetLingerOption(LingerOption lingerOption)
        {
            mSocket.LingerState = lingerOption;
        }

        /// <summary>
        /// Only the two timeouts and two buffer sizes reach the TCP socket, and any other option is
        /// dropped without error and reads back as -1, whereas the UDT library applies and reports
        /// its other options.
        /// </summary>
        public void SetSocketOption(UDTOpt option, int value)
        {
            switch (option)
            {
                case UDTOpt.UDT_SNDTIMEO:
                    mSocket.SendTimeout = value;
                    break;
                case UDTOpt.UDT_RCVTIMEO:
                    mSocket.ReceiveTimeout = value;
                    break;
                case UDTOpt.UDT_SNDBUF:
                    mSocket.SendBufferSize = value;
                    break;
                case UDTOpt.UDT_RCVBUF:
                    mSocket.ReceiveBufferSize = value;
                    break;
            }
        }

        public int GetSocketOption(UDTOpt option)
        {
            switch (option)
            {
                case UDTOpt.UDT_SNDTIMEO:
                    return mSocket.SendTimeout;
                case UDTOpt.UDT_RCVTIMEO:
                    return mSocket.ReceiveTimeout;
                case UDTOpt.UDT_SNDBUF:
                    return mSocket.SendBufferSize;
                case UDTOpt.UDT_RCVBUF:
                    return mSocket.ReceiveBufferSize;
                default:
                    return -1;
            }
        }

        public void Close()
        {
            mSocket.Close();
        }

        readonly Socket mSocket;
    }
}
