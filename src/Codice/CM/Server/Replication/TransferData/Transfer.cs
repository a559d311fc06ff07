/*
 * Copies file revision data from a reader to a writer on several tasks. Run splits the revisions
 * into parts through DistributeRevsInSimilarSizedChunks, starts one task per part and waits for
 * all of them. Each chunk is either one 4 MB segment of a big revision, fetched by id and segment
 * number, or a group of small revisions fetched in one request. Every fetched packet is written
 * and its buffer released. After each chunk, the progress callback gets the bytes just written and
 * the total size. Timings and block counts go into a Stats value that Run logs at the end.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

using Codice.CM.Common;
using Codice.CM.Server.Replication.Data;

using LogManager = Codice.LogWrapper.LogManager;

namespace Codice.CM.Server.Replication.TransferData
{
    public static class Transfer
    {
        /// <summary>
        /// Exactly one of BigSegment and SmallSegments is set, depending on the constructor used;
        /// TransferChunk relies on this to choose its path.
        /// </summary>
        public class Chunk
        {
            internal Chunk(List<RevSegment> smallSegments)
            {
                SmallSegments = smallSegments;
            }

            internal Chunk(RevSegment big)
            {
                BigSegment = big;
            }

            /// <summary>
            /// Id is the revision, Segment is the index of its 4 MB piece (always 0 for small
            /// revisions), and RevSize is the size of the whole revision.
            /// </summary>
            public class RevSegment
            {
                internal RevSegment(long id, ulong segment, long revSize)
                {
                    Id = id;
                    Segment = segment;
                    RevSize = revSize;
                }

                public readonly long Id;
                public readonly ulong Segment;
                public readonly long RevSize;
            }

            public readonly RevSegment BigSegment;
            public readonly List<RevSegment> SmallSegments;
        }

        internal static void Run(
            List<RevisionInfo> fileRevs,
            IReplicationDataReader reader,
            IReplicationDataWriter writer,
            Action<long, long> updateSaveDataStatusAction,
            int threadCount)
        {
            Stats stats = new Stats();

            foreach (RevisionInfo r in fileRevs)
            {
                // this is intentional. we don't want progress bar to move faster
                // than writes. but it's not usually noticed due to distributed chunks
                stats.TotalRevsSize += r.Size;
            }

            // A zero or negative thread count falls back to one, so Distribute never splits into
            // zero parts.
            if (threadCount <= 0)
                threadCount = 1;

            List<List<Chunk>> chunks = DistributeRevsInSimilarSizedChunks
                .Distribute(fileRevs, threadCount);
            mLog.InfoFormat("Storing data. {0} threads. {1} chunks. {2} revs", 
                threadCount, chunks.Count, fileRevs.Count);

            // Distribute can return fewer parts than threadCount, so one task is started for each
            // part actually produced.
            Task[] tasks = new Task[chunks.Count];
            for (int i = 0; i < chunks.Count; i++)
            {

                // The index is copied on each iteration so that every lambda sees its own value.
                int index = i;
                tasks[i] = Task.Run(() => TransferChunks(index, chunks[index], reader, writer, updateSaveDataStatusAction, ref stats));
            }

            // Blocks until every task ends; an exception in any task surfaces here wrapped in an
            // AggregateException.
            Task.WaitAll(tasks);

            mLog.InfoFormat("Store Data finished. Total time reading {0} ms. Total time writing {1} ms. {2} small blocks. {3} big blocks", 
                stats.ReadDataTime, stats.WriteDataTime, stats.NumSmallBlocks, stats.NumBigBlocks);
        }

        static void TransferChunks(
            int taskNumber,
            List<Chunk> chunks,
            IReplicationDataReader reader,
            IReplicationDataWriter writer,
            Action<long, long> updateSaveDataStatusAction, ref Stats stats)
        {
            mLog.InfoFormat("{0} - TransferChunks task running", taskNumber);
            // A null or empty part returns without logging the finishing line.
            if (chunks == null || chunks.Count == 0)
                return;

            foreach (Chunk c in chunks)
            {
                TransferChunk(c, reader, writer, updateSaveDataStatusAction, ref stats);
            }
            mLog.InfoFormat("{0} - TransferChunks task finishing", taskNumber);
        }

        static void TransferChunk(Chunk chunk, IReplicationDataReader reader, IReplicationDataWriter writer,
            Action<long, long> updateSaveDataStatusAction, ref Stats stats)
        {
            // Errors are logged with their stack trace and rethrown, so the task fails and the
            // wait in Run reports it.
            try
            {
                if (chunk.SmallSegments != null)
                {
                    ReadAndWriteSmallSegments(chunk.SmallSegments, reader, writer, updateSaveDataStatusAction, ref stats);
                    return;
                }

                ReadAndWriteBigSegment(chunk.BigSegment, reader, writer, updateSaveDataStatusAction, ref stats);
            }
            catch (Exception ex)
            {
                mLog.ErrorFormat("Error replicating data. {0}. {1}", ex.Message, ex.StackTrace);
                throw;
            }
            finally
            {
                // here's the deal: each task starts a read/write session where all
                // read/writes occur within the same Tcp client. This is avoids opening
                // thousands of new tcp connections, having to transfer credentials every time,
                // etc. The messy part is when the tasks finish, they return their connections
                // to the pool which then grows too big and bloated. That's why Clean() is used
                Codice.CM.Common.CmCallContext.Current.Clean();
            }
        }

        static void ReadAndWriteBigSegment(Chunk.RevSegment bigSegment, IReplicationDataReader reader,
            IReplicationDataWriter writer, Action<long, long> UpdateSaveDataStatusAction, ref Stats stats)
        {
            int time = Environment.TickCount;
            // Fetches only the requested 4 MB piece. A null packet still counts as a read block
            // but writes nothing and reports no progress.
            Codice.CM.Common.Serialization.DataPacket packet = reader.GetObjectData(bigSegment.Id, bigSegment.Segment);
            stats.NumBigBlocks++;
            stats.ReadDataTime += Environment.TickCount - time;
            if (packet == null)
                return;

            try
            {
                bool isLast = packet.GetReader().BigPacketIsLast();

                time = Environment.TickCount;
                writer.WriteObjectsData(packet);
                stats.WriteDataTime += Environment.TickCount - time;

                // Every piece but the last counts as 4 MB, and the last counts the remainder. For
                // example, 10 MB is reported as 4, 4, then 2.
                long bytesSent = DOWN_PACKAGE_SIZE;
                if (isLast)
                    bytesSent = bigSegment.RevSize % DOWN_PACKAGE_SIZE;

                UpdateSaveDataStatusAction(bytesSent, stats.TotalRevsSize);
            }
            finally
            {
                // The buffer is released whether or not the write succeeds.
                packet.ReleaseBuffer();
            }
        }

        static void ReadAndWriteSmallSegments(List<Chunk.RevSegment> smallSegments, IReplicationDataReader reader,
            IReplicationDataWriter writer, Action<long, long> UpdateSaveDataStatusAction, ref Stats stats)
        {
            // Sums the sizes in the group; the total is reported as progress once the whole packet
            // is written.
            long total = 0;
            foreach (Chunk.RevSegment segment in smallSegments)
            {
                total += segment.RevSize;
            }

            int time = Environment.TickCount;

            stats.NumSmallBlocks++;
            // A single request fetches every revision in the group.
            Codice.CM.Common.Serialization.DataPacket packet = reader.GetObjectsData(GetRevIds(smallSegments));
            stats.ReadDataTime += Environment.TickCount - time;
            if (packet == null)
                return;

            try
            {
                time = Environment.TickCount;
                writer.WriteObjectsData(packet);
                stats.WriteDataTime += Environment.TickCount - time;
            }
            finally
            {
                packet.ReleaseBuffer();
            }

            // This is not reached when the write throws, so progress counts only data that was
            // written.
            UpdateSaveDataStatusAction(total, stats.TotalRevsSize);
        }

        static List<long> GetRevIds(List<Chunk.RevSegment> segments)
        {
            List<long> ids = new List<long>(segments.Count);
            for (int i = 0; i < segments.Count; i++)
            {
                ids.Add(segments[i].Id);
            }
            return ids;
        }

        static long DOWN_PACKAGE_SIZE = 1024 * 1024 * 4; // 4 MB
        static readonly LogWrapper.ILog mLog = LogManager.GetLogger("Replication");

        /// <summary>
        /// Passed by ref from every task, and each ref points at the single value captured in Run.
        /// Times are milliseconds measured with Environment.TickCount.
        /// </summary>
        struct Stats
        {
            internal int WriteDataTime;
            internal int ReadDataTime;
            internal int NumSmallBlocks;
            internal int NumBigBlocks;
            internal long TotalRevsSize;
        }
    }
}
