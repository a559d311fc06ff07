/*
 * Skips pending input by scanning for DiscardSequence followed by a 64-bit length equal to the
 * number of bytes counted before it. A ten-byte sliding window is compared against the sequence,
 * one byte at a time. When a candidate length does not match, its eight bytes are pushed back into
 * a queue so the window also passes over them. The helpers read from that queue before falling
 * back to the reader.
 */
using System;
using System.Collections.Generic;

using PlasticPipe5.Codice.CM.Common.Serialization;

namespace PlasticPipe5.PlasticPipe.PlasticProtocol.Messages
{
    public static class InputDiscarder
    {
        internal static byte[] DiscardSequence = new byte[] {10, 13, 1, 0, 5, 10, 13, 1, 0, 5};

        public static void DiscardPending(
            PlasticBinaryReader reader, int requestStart)
        {
            Queue<byte> seqCache = new Queue<byte>();

            for (int i = 0; i < DiscardSequence.Length; i++)
                seqCache.Enqueue(reader.ReadByte()); 

            Queue<byte> enqueuedRead = new Queue<byte>();

            while (true)
            {
                if (SameSequence(DiscardSequence, seqCache))
                {
                    long numberOfBytes = ReadInt64(reader, enqueuedRead);

                    // Example: if GetReadBytes() returns 150 and requestStart is 100, this gives
                    // 150 - 100 - 10 - 8 = 32, so the scan stops only when the length read is 32.
                    long readBytesAfterSequence = reader.GetReadBytes() - 
                        requestStart - DiscardSequence.Length - 8;

                    if (numberOfBytes == readBytesAfterSequence)
                        break;

                    // Pushing the length bytes back keeps them in the scan, so a sequence that
                    // starts inside them is still found.
                    EnqueueBytes(enqueuedRead, numberOfBytes);
                }

                seqCache.Dequeue();
                seqCache.Enqueue(ReadByte(reader, enqueuedRead));
            }
        }

        static void EnqueueBytes(
            Queue<byte> enqueuedRead, long bytesToEnqueue)
        {
            byte[] bytes = BitConverter.GetBytes(bytesToEnqueue);

            for (int i = 0; i < bytes.Length; i++)
                enqueuedRead.Enqueue(bytes[i]);
        }

        static byte ReadByte(PlasticBinaryReader reader, Queue<byte> queued)
        {
            if (queued.Count > 0)
                return queued.Dequeue();

            return reader.ReadByte();
        }

        static long ReadInt64(PlasticBinaryReader reader, Queue<byte> queued)
        {
            if (queued.Count == 0)
                return reader.ReadInt64();

            byte[] bytes = new byte[8];

            for (int i = 0; i < bytes.Length; i++)
            {
                if (queued.Count > 0)
                    bytes[i] = queued.Dequeue();
                else
                    bytes[i] = reader.ReadByte();
            }

            // BitConverter uses machine byte order both here and in EnqueueBytes, so pushed-back
            // bytes turn back into the same value.
            return BitConverter.ToInt64(bytes, 0);
        }

        static bool SameSequence(byte[] sequence, Queue<byte> q)
        {
            byte[] dataToCompare = q.ToArray();

            bool result = true;

            for (int i = 0; i < sequence.Length; i++)
            {
                result &= sequence[i] == dataToCompare[i];
                if (!result)
                    return false;
            }

            return true;
        }
    }
}
