/*
 * Presents a list of layered streams as one Stream, forwarding each read, write, seek and property
 * call to the stream on top. Stack and Unstack push and pop layers, and Top caches the current top
 * in mTop until a change clears it. A PlasticBufferedStream may only sit at the very top.
 * CreateSslStream removes that buffer and wraps what lies beneath in an SslStream. The static
 * helpers find a StreamStack behind a PlasticBinaryReader or PlasticBinaryWriter, then search its
 * layers or reach past the buffer to the stream below.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Security;

using Codice.CM.Common.Serialization;

namespace PlasticPipe
{
    public class StreamStack: Stream
    {
        public override int Read(byte[] buffer, int offset, int count)
        {
            // Top() returns null on an empty stack, so every forwarding member needs at least one
            // stacked stream.
            return Top().Read(buffer, offset, count);
        }

        public override void Write(byte[] buffer, int offset, int count)
        {
            Top().Write(buffer, offset, count);
        }

        public override bool CanRead
        {
            get { return Top().CanRead; }
        }

        public override bool CanSeek
        {
            get { return Top().CanSeek; }
        }

        public override bool CanWrite
        {
            get { return Top().CanWrite; }
        }

        public override void Flush()
        {
            Top().Flush();
        }

        public override long Length
        {
            get { return Top().Length; }
        }


        public override void Close()
        {
            // Only the top layer is closed here; the layers beneath stay in the list and are not
            // closed by this call.
            Top().Close();
            base.Close();
        }

        public override long Position
        {
            get
            {
                return Top().Position;
            }
            set 
            {
                Top().Position = value;
            }
        }

        public override long Seek(long offset, SeekOrigin origin)
        {
            return Top().Seek(offset, origin);
        }

        public override void SetLength(long value)
        {
            Top().SetLength(value);
        }

        public SslStream CreateSslStream()
        {
            lock (mLock)
            {
                // A buffer on top is dropped so the TLS layer wraps the stream beneath it, for
                // example [network, buffered] becomes [network].
                if (Top() != null && Top() is PlasticBufferedStream)
                    mStreams.RemoveAt(mStreams.Count - 1);

                AssertBufferedOnlyOnTop(mStreams);

                // The list changed, so the cached top is cleared and the next Top() reads the new
                // last element.
                mTop = null;

                // The true argument leaves the wrapped stream open when the SslStream is disposed;
                // the SslStream is returned, not pushed onto this stack.
                SslStream result = new SslStream(Top(), true);

                return result;
            }
        }

        /// <summary>
        /// Checks every layer except the last; with zero or one layer the loop does not run, and
        /// any buffered stream below the top throws.
        /// </summary>
        static void AssertBufferedOnlyOnTop(List<Stream> streams)
        {
            for (int i = streams.Count - 2; i >= 0; i--)
            {
                var stream = streams[i];

                if (stream is PlasticBufferedStream ||
                    stream is BufferedStream)
                    throw new Exception("Internal error for Plastic coders: can't have more than one BufferedStream");
            }
        }

        public void Stack(Stream st)
        {
            if (st is StreamStack)
                throw new Exception("Can't stack a StreamStack");

            lock (mLock)
            {
                if (Top() != null)
                {
                    // Nothing may be pushed over a buffer, which keeps a buffer only ever in the
                    // top position.
                    if (Top() is PlasticBufferedStream)
                        throw new Exception("Internal error for Plastic coders: do not add any Stream on top of a BufferedStream");

                    AssertBufferedOnlyOnTop(mStreams);
                }

                // mStreams holds the bottom layer first, so the new stream becomes the last
                // element and the cached top.
                mStreams.Add(st);
                mTop = st;
            }
        }

        public Stream Unstack()
        {
            Stream result;

            lock (mLock)
            {
                // Popping an empty stack returns null instead of throwing.
                if (mStreams.Count == 0)
                    return null;

                int lastPos = mStreams.Count - 1;
                result = mStreams[lastPos];

                mStreams.RemoveAt(lastPos);

                mTop = null;
            }

            return result;
        }

        public Stream Top()
        {
            lock (mLock)
            {
                // mTop is null after Unstack or CreateSslStream, or before anything is stacked; it
                // is then reloaded from the last list element.
                if (mTop == null)
                {
                    if (mStreams.Count == 0)
                        return null;

                    mTop = mStreams[mStreams.Count - 1];
                }

                return mTop;
            }
        }

        public object GetStream(Type t)
        {
            lock (mLock)
            {
                // Compares exact runtime types from the bottom up, so a subclass of t does not
                // match and the lowest match wins.
                foreach (Stream s in mStreams)
                {
                    if (s.GetType() == t)
                    {
                        return s;
                    }
                }

                return null;
            }
        }

        public static bool ContainsSslStream(PlasticBinaryReader reader)
        {
            if (!(reader.GetInnerStream() is StreamStack))
                return false;

            StreamStack streamStack = reader.GetInnerStream() as StreamStack;

            // This lock is on the StreamStack object itself, which is not the mLock taken by the
            // instance methods.
            lock (streamStack)
            {
                foreach (Stream s in streamStack.mStreams)
                {
                    if (s is SslStream)
                        return true;
                }

                return false;
            }
        }

        public static T GetStream<T>(PlasticBinaryReader reader) where T : Stream
        {
            if (!(reader.GetInnerStream() is StreamStack))
                return null;

            StreamStack streamStack = reader.GetInnerStream() as StreamStack;

            lock (streamStack)
            {
                foreach (Stream s in streamStack.mStreams)
                {
                    // Unlike GetStream(Type), this uses an is test, so a subclass of T also
                    // matches; the lowest matching layer is returned.
                    if (s is T)
                        return s as T;
                }

                return null;
            }
        }

        public static PlasticBinaryWriter GetNonBufferedWriter(
            PlasticBinaryWriter writer)
        {
            if (!(writer.GetInnerStream() is StreamStack))
                return writer;

            StreamStack streamStack = writer.GetInnerStream() as StreamStack;

            lock (streamStack)
            {
                // Without a buffer on top, the existing writer is returned unchanged.
                if (!(streamStack.Top() is PlasticBufferedStream))
                    return writer;

                // Builds a new writer on the layer just under the buffer, for example the
                // SslStream in [network, ssl, buffered].
                return new PlasticBinaryWriter(streamStack.Prev());
            }
        }

        public static void StopReadBuffering(PlasticBinaryReader reader)
        {
            if (!(reader.GetInnerStream() is StreamStack))
                return;

            StreamStack streamStack = reader.GetInnerStream() as StreamStack;

            lock (streamStack)
            {
                // Readers whose stack has no buffer on top are left alone; StartReadBuffering
                // below follows the same rule.
                if (!(streamStack.Top() is PlasticBufferedStream))
                    return;

                (streamStack.Top() as PlasticBufferedStream).StopBuffering();
            }
        }

        public static void StartReadBuffering(PlasticBinaryReader reader)
        {
            if (!(reader.GetInnerStream() is StreamStack))
                return;

            StreamStack streamStack = reader.GetInnerStream() as StreamStack;

            lock (streamStack)
            {
                if (!(streamStack.Top() is PlasticBufferedStream))
                    return;

                (streamStack.Top() as PlasticBufferedStream).StartBuffering();
            }
        }

        public static Stream GetNonBufferedStream(StreamStack st)
        {
            lock (st)
            {
                // Returns the layer under a top buffer, otherwise the whole stack itself.
                if (st.Top() is PlasticBufferedStream)
                    return st.Prev();

                return st;
            }
        }

        Stream Prev() //expects two elements minimum
        {
            lock (mLock)
            {
                // Indexes the second-to-last element; with fewer than two layers the index is out
                // of range and List throws.
                return mStreams[mStreams.Count - 2];
            }
        }

        /// <summary>
        /// Cached top layer; null means it must be recomputed from mStreams.
        /// </summary>
        Stream mTop;
        readonly List<Stream> mStreams = new List<Stream>();
        readonly object mLock = new object();
    }
}
