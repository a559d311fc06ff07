using System;
using System.IO;

using Codice.CM.Common.Serialization;

using PlasticPipe.PlasticProtocol.Client;

namespace PlasticPipe.Client
{
    /// <summary>
    /// A plastic protocol connection over a TCP client. The streams form a stack: the traffic
    /// counter over the socket, then whatever negotiation stacks (SSL, LZ4), and a buffered stream
    /// on top, which is taken off and put back whenever a new layer is stacked.
    /// </summary>
    class PlasticTcpConnection : ClientTransport.IPlasticProtocolClientConnection
    {
        internal PlasticTcpConnection(
            HostConnectionPool pool, ReusableTcpClient client, byte protocolVersion)
        {
            mPool = pool;
            mClient = client;
            mControlTime = DateTime.Now;
            ProtocolVersion = protocolVersion;

            // Every stream stacked later sits on top of this counter, so the byte counts report
            // all traffic, encrypted or compressed.
            mTrafficControlStream = new TrafficControlStream(client.GetStream());

            mStreamStack.Stack(mTrafficControlStream);
            StackBuffered();
        }

        public byte ProtocolVersion { get; set; }

        PlasticBinaryReader ClientTransport.IPlasticProtocolClientConnection.GetReader()
        {
            return mReader;
        }

        PlasticBinaryWriter ClientTransport.IPlasticProtocolClientConnection.GetWriter()
        {
            return mWriter;
        }

        /// <summary>
        /// Pending writes are flushed before the buffered layer is removed, so nothing written
        /// before the new layer goes through it. Bytes already read ahead would be lost, so the
        /// switch is refused while there are any.
        /// </summary>
        void ClientTransport.IPlasticProtocolClientConnection.StackStream(
            Func<Stream, Stream> createLayer)
        {
            PlasticBufferedStream buffered = (PlasticBufferedStream)mStreamStack.Top();

            if (buffered.GetBufferedBytesLeftToRead() > 0)
                throw new IOException(
                    "Can't switch the connection stream: there are bytes pending to be read");

            buffered.Flush();
            mStreamStack.Unstack();

            mStreamStack.Stack(createLayer(mStreamStack.Top()));
            StackBuffered();
        }

        bool ClientTransport.IPlasticProtocolClientConnection.IsNewlyCreated()
        {
            return !mbNegotiated;
        }

        void ClientTransport.IPlasticProtocolClientConnection.SetNegotiated()
        {
            mbNegotiated = true;
        }

        ClientTransport.CallContextDataSentToServer
            ClientTransport.IPlasticProtocolClientConnection.GetCallContext()
        {
            return mCallContextSent;
        }

        void ClientTransport.IPlasticProtocolClientConnection.SetCallContextSentToServer(
            ClientTransport.CallContextDataSentToServer callContext)
        {
            mCallContextSent = callContext;
        }

        DateTime IClientConnection.GetControlTime()
        {
            return mControlTime;
        }

        void IClientConnection.SetControlTime(DateTime controlTime)
        {
            mControlTime = controlTime;
        }

        /// <summary>
        /// A canceled connection is never reported alive and is never given back to the pool by
        /// Release.
        /// </summary>
        bool IClientConnection.IsAlive()
        {
            if (mbCanceled)
                return false;

            return mClient.IsAlive();
        }

        void IClientConnection.Release()
        {
            if (mbCanceled)
                return;

            mPool.ReleaseConnection(this);
        }

        /// <summary>
        /// The pool is told first, then the flag is set so a later Release is ignored.
        /// </summary>
        void IClientConnection.Cancel()
        {
            mPool.CancelConnection(this);
            mbCanceled = true;
        }

        void IClientConnection.Close()
        {
            mClient.Close();
        }

        long IClientConnection.GetRecvBytes()
        {
            return mTrafficControlStream.GetReadBytes();
        }

        long IClientConnection.GetSentBytes()
        {
            return mTrafficControlStream.GetWrittenBytes();
        }

        void StackBuffered()
        {
            mStreamStack.Stack(PlasticBufferedStream.WithBufferPool(
                mStreamStack.Top(), null, BUFFER_SIZE));

            mReader = new PlasticBinaryReader(mStreamStack);
            mWriter = new PlasticBinaryWriter(mStreamStack);
        }

        const int BUFFER_SIZE = 128 * 1024;

        readonly HostConnectionPool mPool;
        readonly ReusableTcpClient mClient;
        readonly TrafficControlStream mTrafficControlStream;
        readonly StreamStack mStreamStack = new StreamStack();

        PlasticBinaryReader mReader;
        PlasticBinaryWriter mWriter;
        DateTime mControlTime;
        bool mbCanceled;
        bool mbNegotiated;
        ClientTransport.CallContextDataSentToServer mCallContextSent;
    }
}
