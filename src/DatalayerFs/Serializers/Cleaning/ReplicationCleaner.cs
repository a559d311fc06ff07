/*
 * Copies a repository's replication data into destination files, keeping only the entries the
 * referenced-objects cache marks as still in use. The order of steps matters. Filtering the
 * mappings first yields the replication log offsets that are still needed. Copying those log rows
 * records each old-to-new offset and adds each row's replication source id to the cache. The
 * copied mappings are then rewritten to the new log offsets. Finally, the sources are filtered,
 * which depends on the ids added during the log step.
 */
using System;
using System.Collections.Generic;

using DatalayerFs.Serializers;

using Codice.CM.Common.Serialization;

namespace DatalayerFs.Serializers.Cleaning
{
    public static class ReplicationCleaner
    {
        public static void CleanReplicationFiles(
            IMemoryMappedStorageFile srcReplicationMappings,
            IMemoryMappedStorageFile srcReplicationLogs,
            LockedStorageFile srcReplicationSources,
            IMemoryMappedStorageFile dstReplicationMappings,
            IMemoryMappedStorageFile dstReplicationLogs,
            LockedStorageFile dstReplicationSources,
            ReferencedObjectsCache referencedObjectsCache)
        {
            // Returns the source log offsets that the surviving mappings point at.
            HashSet<long> validRowsOffsets = CleanReplicationLogMappings(
                srcReplicationMappings, dstReplicationMappings, referencedObjectsCache);

            IDictionary<long, long> offsetsMapping = CleanReplicationLogs(
                validRowsOffsets, srcReplicationLogs, dstReplicationLogs, referencedObjectsCache);

            // Must run after both copies: it edits the destination mappings using the offsets the
            // log copy produced.
            UpdateReplicationLogsOffsets(offsetsMapping, dstReplicationMappings);

            CleanReplicationSources(srcReplicationSources, dstReplicationSources, referencedObjectsCache);
        }

        static unsafe HashSet<long> CleanReplicationLogMappings(
            IMemoryMappedStorageFile srcObjectReplicationMappings,
            IMemoryMappedStorageFile dstObjectReplicationMappings,
            ReferencedObjectsCache referencedObjectsCache)
        {
            long readableLength;
            // Readable length includes the header, so the rows occupy readableLength minus
            // HEADER_LENGTH bytes.
            byte* srcPtr = srcObjectReplicationMappings.AcquireReadPointer(out readableLength);
            long destLength = readableLength - HeaderRow.HEADER_LENGTH;
            // Reserves room for every source row, which is an upper bound; the unused tail is
            // truncated once the real count is known.
            byte* destPtr = dstObjectReplicationMappings.AcquireAppendPointer(destLength, out long destRowOffset);

            long acquiredDestLength = 0;
            HashSet<long> validRowsOffsets = new HashSet<long>();
            try
            {
                // destRowOffset is where this append starts inside the mapped destination, so
                // writing begins there rather than at the mapping start.
                IdOffsetIndexRow* writePtr = (IdOffsetIndexRow*)
                    ((IntPtr)destPtr + (nint)destRowOffset);

                for (long i = HeaderRow.HEADER_LENGTH;
                     i < readableLength; i += StorageConstants.IDOFFSET_INDEX_ROW_LENGTH)
                {
                    IdOffsetIndexRow row = *(IdOffsetIndexRow*)((IntPtr)srcPtr + (nint)i);

                    if (!referencedObjectsCache.IsIdReferenced(row.Id))
                        continue;

                    // A set, so when several mappings point at the same log row, that row is
                    // copied only once.
                    validRowsOffsets.Add(row.Offset);

                    writePtr[0] = row;
                    writePtr++;
                    acquiredDestLength += StorageConstants.IDOFFSET_INDEX_ROW_LENGTH;
                }
            }
            catch
            {
                mLog.DebugFormat("Could not clean {0}. The file might be corrupt, or " +
                    "the machine could have run out of space.", srcObjectReplicationMappings.FilePath);
                // On failure nothing is committed: zero is released and the exception is rethrown.
                acquiredDestLength = 0;
                throw;
            }
            finally
            {
                srcObjectReplicationMappings.ReleaseReadPointer();
                dstObjectReplicationMappings.ReleaseAppendPointer(acquiredDestLength);
            }

            // Example: if 100 rows were reserved and 40 kept, the file ends at destRowOffset plus
            // 40 row lengths.
            dstObjectReplicationMappings.Truncate(destRowOffset + acquiredDestLength);
            return validRowsOffsets;
        }

        static unsafe IDictionary<long, long> CleanReplicationLogs(
            HashSet<long> validRowsOffsets,
            IMemoryMappedStorageFile srcReplicationLogs,
            IMemoryMappedStorageFile dstReplicationLogs,
            ReferencedObjectsCache referencedObjectsCache)
        {
            long readableLength;
            byte* srcPtr = srcReplicationLogs.AcquireReadPointer(out readableLength);

            // Here the exact size is known in advance, one log row per distinct offset, so no
            // truncate follows.
            long destLength = validRowsOffsets.Count * StorageConstants.REPLICATIONLOG_ROW_LENGTH;
            byte* destPtr = dstReplicationLogs.AcquireAppendPointer(destLength, out long destRowOffset);

            Dictionary<long, long> offsetsMapping = new Dictionary<long, long>(validRowsOffsets.Count);

            try
            {
                ReplicationLogRow* writePtr = (ReplicationLogRow*)
                    ((IntPtr)destPtr + (nint)destRowOffset);

                // Iteration order of the set decides the new layout; offsetsMapping records where
                // each row landed, so the order itself does not matter.
                foreach (long validRowOffset in validRowsOffsets)
                {
                    ReplicationLogRow row = *(ReplicationLogRow*)((IntPtr)srcPtr + (nint)validRowOffset);

                    // Marks the row's source as referenced, so CleanReplicationSources keeps it.
                    referencedObjectsCache.AddReferencedId(row.ReplicationSourceId);

                    writePtr[0] = row;
                    // Records the file offset of the row before advancing, so the mapping update
                    // can point at it.
                    offsetsMapping.Add(validRowOffset, destRowOffset);
                    writePtr++;

                    destRowOffset += StorageConstants.REPLICATIONLOG_ROW_LENGTH;
                }
            }
            catch
            {
                mLog.DebugFormat("Could not clean {0}. The file might be corrupt, or " +
                    "the machine could have run out of space.", srcReplicationLogs.FilePath);
                // A failed copy releases zero bytes instead of the full reservation.
                destLength = 0;
                throw;
            }
            finally
            {
                srcReplicationLogs.ReleaseReadPointer();
                dstReplicationLogs.ReleaseAppendPointer(destLength);
            }

            return offsetsMapping;
        }

        /// <summary>
        /// Receives the destination mappings file. It steps through each fixed-size row after the
        /// header and rewrites the offset field. An offset missing from the dictionary throws, and
        /// the finally block still releases the edit pointer.
        /// </summary>
        static unsafe void UpdateReplicationLogsOffsets(
            IDictionary<long, long> offsetsMapping,
            IMemoryMappedStorageFile dstObjectReplicationLogs)
        {
            long acquiredLength;
            byte* mapBasePointer = dstObjectReplicationLogs.AcquireEditPointer(out acquiredLength);
            try
            {
                for (long i = HeaderRow.HEADER_LENGTH;
                    i < acquiredLength;
                    i += StorageConstants.IDOFFSET_INDEX_ROW_LENGTH)
                {
                    // The offset field follows the ID_LENGTH bytes of the id in each index row.
                    long* pOldOffset = (long*)(mapBasePointer + i + StorageConstants.ID_LENGTH);

                    long newOffset;
                    if (!offsetsMapping.TryGetValue(*pOldOffset, out newOffset))
                    {
                        throw new Exception(string.Format(
                            "The offset {0} was not found inside the 'objectreplicationlogs.dat' mappings dictionary.",
                            *pOldOffset));
                    }

                    *pOldOffset = newOffset;
                }
            }
            finally
            {
                dstObjectReplicationLogs.ReleaseEditPointer();
            }
        }

        /// <summary>
        /// Reads rows one by one until the byte count captured when the reader was acquired; a
        /// single row value is reused for each read.
        /// </summary>
        static void CleanReplicationSources(
            LockedStorageFile srcReplicationSources,
            LockedStorageFile dstReplicationSources,
            ReferencedObjectsCache referencedObjectsCache)
        {
            long bytesRead;

            PlasticBinaryReader reader = srcReplicationSources.AcquireBinaryReader(out bytesRead);
            PlasticBinaryWriter writer = dstReplicationSources.AcquireBinaryWriterForAppend();

            ReplicationSourceRow row = ReplicationSourceRow.Empty;

            try
            {
                while (reader.Position < bytesRead)
                {
                    //read from the 'replicationsource.dat'
                    ReplicationSourceReader.Read(ref row, reader);

                    //if is is referenced
                    if (referencedObjectsCache.IsIdReferenced(row.Id))
                    {
                        //write it inside the 'replicationsource.dat'
                        ReplicationSourceWriter.Write(row, writer);
                    }
                }

                // Commits only after every row is written, so the destination either gets all kept
                // sources or, through the rollback, none.
                dstReplicationSources.CommitForAppend(writer);
            }
            catch
            {
                dstReplicationSources.RollbackForAppend(writer);
                throw;
            }
            finally
            {
                srcReplicationSources.ReleaseReader(reader);
            }
        }

        static Codice.LogWrapper.ILog mLog = Codice.LogWrapper.LogManager.GetLogger("jetcleaner");
    }
}
