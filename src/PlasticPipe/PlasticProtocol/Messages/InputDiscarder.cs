/*
 * Skips the unread rest of a request by scanning the stream for a ten-byte marker followed by an
 * Int64 byte count. It stops only where that count equals the bytes consumed since requestStart
 * before the marker. Eight bytes that looked like a count but did not match are queued and scanned
 * again, so a marker inside them is still found. Read buffering is switched off for the scan and
 * back on in the finally, even when a read throws.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using Codice.CM.Common;
using Codice.CM.Common.Serialization;
using Codice.LogWrapper;

namespace PlasticPipe.PlasticProtocol.Messages
{
    public static class InputDiscarder
    {
        static readonly ILog mLog = LogManager.GetLogger("PlasticProto.ConnectionFromClient");

        /// <summary>
        /// This is the marker the scan looks for. Its length also sets the size of the sliding
        /// window and is subtracted in the byte count check.
        /// </summary>
        internal static readonly byte[] DiscardSequence = new byte[] { 0x0A, 0x0D, 0x01, 0x00, 0x05, 0x0A, 0x0D, 0x01, 0x00, 0x05 };

        public static void DiscardPending(
            PlasticBinaryReader reader,
            int requestStart)
        {
            try
            {
                StreamStack.StopReadBuffering(reader);

                // Holds bytes already taken from the reader that must be scanned again. ReadByte
                // and ReadInt64 drain this queue before touching the reader.
                Queue<byte> enqueuedRead = new();

                Queue<byte> packetWithMarkerBuffer = new();

                //extract the guardian sequence...
                for (int i = 0; i < DiscardSequence.Length; i++)
                    packetWithMarkerBuffer.Enqueue(reader.ReadByte());

                //and start to look for coincidences
                while (true)
                {
                    if (SameSequence(DiscardSequence, packetWithMarkerBuffer))
                    {
                        long discardedBytes = ReadInt64(reader, enqueuedRead);

                        // The 8 is the size of the Int64 count. For example, with requestStart at
                        // 100 and GetReadBytes() at 168 after reading the count, readBytes is 168
                        // - 100 - 10 - 8 = 50, so a count of 50 ends the scan.
                        long readBytes = reader.GetReadBytes() - requestStart - DiscardSequence.Length - 8;

                        if (discardedBytes == readBytes)
                        {
                            mLog.InfoFormat(
                                "Discarded input from unsupported method call. Bytes to discard {0}", readBytes);
                            // this is it, we found the discarded input size
                            return;
                        }

                        // A mismatch means the marker-like bytes were payload. The eight count
                        // bytes go back for rescanning rather than being skipped.
                        EnqueueBytes(enqueuedRead, discardedBytes);
                    }

                    // Slides the window one byte. The loop only ends on a matching count or when a
                    // read throws.
                    packetWithMarkerBuffer.Dequeue();
                    packetWithMarkerBuffer.Enqueue(ReadByte(reader, enqueuedRead));
                }
            }
            finally
            {
                StreamStack.StartReadBuffering(reader);
            }
        }

        static void EnqueueBytes(Queue<byte> enqueuedRead, long bytesToEnqueue)
        {
            byte[] readBytes = BitConverter.GetBytes(bytesToEnqueue);

            for (int i = 0; i < readBytes.Length; i++)
                enqueuedRead.Enqueue(readBytes[i]);
        }

        static byte ReadByte(PlasticBinaryReader reader, Queue<byte> queued)
        {
            if (queued.Count > 0)
                return queued.Dequeue();

            return reader.ReadByte();
        }

        /// <summary>
        /// Takes queued bytes first and completes the value from the reader, so a count can
        /// straddle rescanned and fresh bytes. BitConverter is used for queued bytes, which matches
        /// how EnqueueBytes split them.
        /// </summary>
        static long ReadInt64(PlasticBinaryReader reader, Queue<byte> queued)
        {
            if (queued.Count == 0)
                return reader.ReadInt64();

            byte[] buffer = new byte[8];

            for (int i=0; i<buffer.Length; i++)
            {
                if (queued.Count > 0)
                {
                    buffer[i] = queued.Dequeue();
                    continue;
                }

                buffer[i] = reader.ReadByte();
            }

            return BitConverter.ToInt64(buffer, 0);
        }

        static bool SameSequence(byte[] sequence, Queue<byte> q)
        {
            byte[] queued = q.ToArray();

            bool same = true;

            for (int i=0; i<sequence.Length; i++)
            {
                same &= sequence[i] == queued[i];

                if (!same)
                    return false;
            }

            return true;
        }
    }
}
