/*
 * Adapts a UdtSocket to the Stream API, so code written against streams, such as a StreamStack
 * layer, can read and write over it. Synchronous and asynchronous reads map onto Receive,
 * BeginReceive and EndReceive, and writes map onto Send, BeginSend and EndSend. Length, Position,
 * Seek and SetLength throw NotSupportedException, because the stream is a forward-only connection.
 */
using System;
using System.IO;

namespace PlasticPipe.Udt
{
    public class UdtNetworkStream : Stream
    {
        public UdtNetworkStream(UdtSocket socket)
        {
            mSocket = socket;
        }

        public override bool CanRead { get { return true; } }
        public override bool CanSeek { get { return false; } } 
        public override bool CanWrite { get { return true; } }

        public override long Length { get { throw new NotSupportedException(); } }

        public override long Position
        {
            get { throw new NotSupportedException(); }
            set { throw new NotSupportedException(); }
        }

        /// <summary>
        /// Does nothing, since Write passes data straight to the socket's Send.
        /// </summary>
        public override void Flush()
        {
        }

        public override IAsyncResult BeginRead(
            byte[] buffer,
            int offset,
            int count,
            AsyncCallback callback,
            Object state)
        {
            return mSocket.BeginReceive(buffer, offset, count, callback, state);
        }

        public override int EndRead(IAsyncResult asyncResult)
        {
            return mSocket.EndReceive(asyncResult);
        }

        public override int Read(byte[] buffer, int offset, int count)
        {
            // Returns whatever count the socket's Receive reports, which callers should not assume
            // equals count.
            return mSocket.Receive(buffer, offset, count);
        }

        public override IAsyncResult BeginWrite(
            byte[] buffer,
            int offset,
            int count,
            AsyncCallback callback,
            Object state)
        {
            return mSocket.BeginSend(buffer, offset, count, callback, state);
        }

        public override void EndWrite(IAsyncResult asyncResult)
        {
            mSocket.EndSend(asyncResult);
        }

        public override void Write(byte[] buffer, int offset, int count)
        {
            mSocket.Send(buffer, offset, count);
        }

        public override long Seek(long offset, SeekOrigin origin)
        {
            throw new NotSupportedException();
        }

        public override void SetLength(long value)
        {
            throw new NotSupportedException();
        }

        readonly UdtSocket mSocket;
    }
}
