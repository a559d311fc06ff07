/*
 * Wraps an accepted UdtSocket as a server-side socket. CreateNetworkStream builds a stream stack
 * with the UDT network stream at the bottom and a traffic-counting stream above it. The receive,
 * byte-count and timing methods all go through the fields it sets, so it must run before any of
 * them. Each instance gets a process-wide numeric id at construction.
 */
namespace PlasticPipe.Server
{
    using System;
    using System.Net;
    using System.Net.Security;
    using System.Net.Sockets;
    using System.Threading;

    using PlasticPipe.Udt;

    public class UdtServerSocket : IServerSideSocket
    {
        internal UdtServerSocket(UdtSocket socket)
        {
            mSocket = socket;
            // The interlocked increment on the static counter gives every instance a distinct id,
            // starting at 1, even when sockets are accepted on several threads at once.
            mSocketId = Interlocked.Increment(ref ConnectionCount);
        }

        void IServerSideSocket.BeginReceive(byte[] buffer, AsyncCallback OnMessageReceived)
        {
            // Asks for zero bytes, so this call places no data in the buffer; completion of the
            // read is all the callback reports.
            mNetworkStream.BeginRead(buffer, 0, 0, OnMessageReceived, null);
        }

        void IServerSideSocket.EndReceive(IAsyncResult ar, out SocketError errorCode)
        {
            // Always reports Success; a failure inside EndRead surfaces as an exception rather
            // than an error code.
            errorCode = SocketError.Success;
            mNetworkStream.EndRead(ar);
        }

        bool IServerSideSocket.IsAlive()
        {
            return mSocket.IsConnected();
        }

        IPAddress IServerSideSocket.GetClientAddress()
        {
            // The address is cached after the first successful lookup. While the remote end point
            // is null, nothing is cached and null is returned, so later calls try again.
            if (mIPAddress != null)
                return mIPAddress;

            IPEndPoint remoteEndPoint = mSocket.RemoteEndPoint;

            if (remoteEndPoint == null)
                return null;

            mIPAddress = remoteEndPoint.Address;

            return remoteEndPoint.Address;
        }

        string IServerSideSocket.GetLocalEndPoint()
        {
            try
            {
                IPEndPoint localEndPoint = mSocket.LocalEndPoint;
                if (localEndPoint == null)
                    return string.Empty;

                return localEndPoint.Address + ":" + localEndPoint.Port;
            }
            catch (Exception)
            {
                return string.Empty;
            }
        }

        StreamStack IServerSideSocket.CreateNetworkStream()
        {
            mNetworkStream = new UdtNetworkStream(mSocket);
            mTrafficStream = new TrafficControlStream(mNetworkStream);

            mStreamStack = new StreamStack();
            mStreamStack.Stack(mNetworkStream);
            mStreamStack.Stack(mTrafficStream);

            return mStreamStack;
        }

        long IServerSideSocket.GetReadBytes()
        {
            return mTrafficStream.GetReadBytes();
        }

        long IServerSideSocket.GetWrittenBytes()
        {
            return mTrafficStream.GetWrittenBytes();
        }

        void IServerSideSocket.Close()
        {
            mSocket.Close();
        }

        long IServerSideSocket.GetWriteTime()
        {
            return mTrafficStream.GetWriteTime();
        }

        long IServerSideSocket.GetReadTime()
        {
            return mTrafficStream.GetReadTime();
        }

        string IServerSideSocket.GetUnderlyingProtocol()
        {
            // Reports "udt/" plus the TLS protocol name when an SslStream has been stacked, and
            // plain "udt" otherwise.
            SslStream sslStream = mStreamStack.GetStream(typeof(SslStream)) as SslStream;

            if (sslStream != null)
                return "udt/" + sslStream.SslProtocol.ToString();

            return "udt";
        }

        long IServerSideSocket.GetSocketId()
        {
            return mSocketId;
        }

        UdtNetworkStream mNetworkStream;
        TrafficControlStream mTrafficStream;
        StreamStack mStreamStack;

        readonly UdtSocket mSocket;
        readonly long mSocketId;
        IPAddress mIPAddress;
        static long ConnectionCount;
    }
}
