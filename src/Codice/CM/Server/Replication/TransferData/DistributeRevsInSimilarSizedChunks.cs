/*
 * Splits file revisions into chunks of about 4 MB and deals them out into at most the requested
 * number of parts. Revisions over 4 MB become one chunk per 4 MB segment. Smaller revisions are
 * packed together into chunks whose total stays at or below 4 MB. Each part is a contiguous run of
 * chunks, with big-revision chunks first.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using Codice.CM.Common;

using Transfer = Codice.CM.Server.Replication.TransferData.Transfer;

namespace Codice.CM.Server.Replication.TransferData
{
    public static class DistributeRevsInSimilarSizedChunks
    {
        public static List<List<Transfer.Chunk>> Distribute(List<RevisionInfo> input, int parts)
        {
            List<RevisionInfo> big = input.FindAll(r => r.Size > 4 * MB);
            List<RevisionInfo> small = input.FindAll(r => r.Size <= 4 * MB);

            List<Transfer.Chunk> chunks = ExplodeBig(big);
            chunks.AddRange(GroupSmall(small));

            // With fewer chunks than parts, each chunk gets its own part, so fewer parts than
            // requested are returned.
            if (chunks.Count < parts)
            {
                List<List<Transfer.Chunk>> singles = new List<List<Transfer.Chunk>>(parts);
                for (int i = 0; i < chunks.Count; i++)
                {
                    singles.Add(new List<Transfer.Chunk> { chunks[i] });
                }
                return singles;
            }

            return SplitInParts(chunks, parts);
        }

        /// <summary>
        /// Splits into equal runs and adds the remainder to the last part. For example, 10 chunks
        /// in 3 parts gives size 3 and parts of 3, 3 and 4.
        /// </summary>
        static List<List<Transfer.Chunk>> SplitInParts(List<Transfer.Chunk> chunks, int parts)
        {
            int size = chunks.Count / parts;

            List<List<Transfer.Chunk>> result = new List<List<Transfer.Chunk>>(parts);

            for (int i = 0; i < parts; i++)
            {
                int currentSize = size;
                if (i == parts - 1)
                {
                    currentSize = chunks.Count - (size * i);
                }
                result.Add(chunks.Skip((size * i)).Take(currentSize).ToList());
            }

            return result;
        }

        static List<Transfer.Chunk> ExplodeBig(List<RevisionInfo> revs)
        {
            List<Transfer.Chunk> results = new List<Transfer.Chunk>();

            double chunk = 4 * (double)MB;

            foreach (RevisionInfo r in revs)
            {
                // For example, 10 MB gives ceil(2.5) = 3 segments, numbered 0 to 2, each carrying
                // the full revision size.
                ulong steps = (ulong)Math.Ceiling(r.Size / chunk);

                for (ulong i = 0; i < steps; i++)
                {
                    results.Add(new Transfer.Chunk(new Transfer.Chunk.RevSegment(r.Id, i, r.Size)));
                }
            }

            return results;
        }

        static List<Transfer.Chunk> GroupSmall(List<RevisionInfo> small)
        {
            List<Transfer.Chunk> results = new List<Transfer.Chunk>();

            List<Transfer.Chunk.RevSegment> segments = new List<Transfer.Chunk.RevSegment>();

            long size = 0;

            foreach (RevisionInfo r in small)
            {
                // Every revision here is at most 4 MB, so this only triggers once segments is
                // non-empty, and no empty chunk is ever emitted.
                if (size + r.Size > 4 * MB)
                {
                    results.Add(new Transfer.Chunk(segments));

                    size = 0;
                    segments = new List<Transfer.Chunk.RevSegment>();
                }

                size += r.Size;
                segments.Add(new Transfer.Chunk.RevSegment(r.Id, 0, r.Size));
            }

            // Flushes the last partial group.
            if (segments.Count > 0)
            {
                results.Add(new Transfer.Chunk(segments));
            }

            return results;
        }

        const long MB = 1024 * 1024;
    }
}
