using System;
using System.Net;
using System.Net.Sockets;

namespace PlasticPipe.Server
{
    /// <summary>
    /// The accepted socket of a client connection, whatever its transport.
    /// </summary>
    public interface IServerSideSocket
    {
        /// <summary>
        /// Completes when data is available to read.
        /// </summary>
        void BeginReceive(byte[] buffer, AsyncCallback OnMessageReceived);

        void EndReceive(IAsyncResult ar, out SocketError errorCode);

        bool IsAlive();

        IPAddress GetClientAddress();

        string GetLocalEndPoint();

        StreamStack CreateNetworkStream();

        long GetReadBytes();

        long GetWrittenBytes();

        long GetReadTime();

        long GetWriteTime();

        void Close();

        string GetUnderlyingProtocol();

        long GetSocketId();
    }
}
