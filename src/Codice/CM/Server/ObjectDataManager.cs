/*
 * Saves and removes file revision data in the blob store for one organisation and repository.
 * SetObjectsData reads three parallel arrays and keeps only entries whose data is an
 * ObjectDataInfo. It wraps each kept entry as a RevisionDataInfo, converts it to an ObjectData
 * through BuildObjectDataFromInfo, and saves the whole batch in one SaveFilesData call, recording
 * write time and logging the count. RemoveFilesData clears the data first and then the blob
 * references for the same ids. InsertDataPacket passes a packet straight to the blob store with no
 * reader argument.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

using Codice.CM.Common;
using Codice.CM.Common.Serialization;
using Codice.CM.Data;
using Codice.LogWrapper;

namespace Codice.CM.Server
{
    internal static class ObjectDataManager
    {
        public static readonly ILog log = LogManager.GetLogger("ObjectDataManager");

        internal static void RemoveFilesData(
            uint orgId,
            RepId repId,
            IList<long> objIds)
        {
            // The repository id is asserted valid before either store is touched.
            CmAssert.AssertFalse(repId.Equals(RepId.Invalid));

            DataStoreFactory.GetBlobStore().RemoveFilesData(
                orgId, repId, objIds, false);

            // References are removed after the data; each id is cast to int and duplicate ids
            // collapse into one entry of the hash set.
            DataStoreFactory.Get().DeleteBlobReferences(
                orgId, repId, objIds.Select(x => (int)x).ToHashSet());
        }

        internal static void SetObjectsData(
            uint orgId,
            RepId repId,
            long[] objIds,
            BaseObjectDataInfo[] datas,
            ulong[] segments)
        {
            // objIds, datas and segments are indexed together, so the filtered list can be shorter
            // than objIds but never longer.
            List <RevisionDataInfo> fileDatas = FilterFileRevisions(
                objIds, datas, segments);

            SetFileRevisionsData(orgId, repId, fileDatas);
        }

        internal static void InsertDataPacket(
            uint orgId, RepId repId, DataPacket packet, bool bCheckDataExists)
        {
            DataStoreFactory.GetBlobStore().InsertDataPacket(
                orgId, repId, packet, null, bCheckDataExists);
        }

        /// <summary>
        /// Loops over revIds.Count, so datas and segments must be at least that long. Entries that
        /// are not ObjectDataInfo are skipped.
        /// </summary>
        private static List<RevisionDataInfo> FilterFileRevisions(
            IList revIds, IList datas, IList segments)
        {
            List<RevisionDataInfo> revisionDataLst = new List<RevisionDataInfo>();

            for (int i = 0; i < revIds.Count; i++)
            {
                ObjectDataInfo fileData = datas[i] as ObjectDataInfo;
                if (fileData == null)
                    continue;

                // revIds[i] is unboxed as long and segments[i] as ulong, so the lists must hold
                // exactly those types; the long[] and ulong[] arrays passed by SetObjectsData do.
                revisionDataLst.Add(new RevisionDataInfo(
                    (long)revIds[i], fileData, (ulong)segments[i]));
            }

            return revisionDataLst;
        }

        static void SetFileRevisionsData(
            uint orgId,
            RepId repId,
            List<RevisionDataInfo> fileDatas)
        {
            // An empty batch returns before any conversion, store call or log line.
            if (fileDatas.Count == 0)
                return;

            int startTime = Environment.TickCount;

            IList<ObjectData> objectDatas = RevisionDataInfo.GetObjectDatas(
                repId, fileDatas);

            // writeTime is taken after conversion, so the blob write counter measures only
            // SaveFilesData, while the debug message covers conversion plus write.
            int writeTime = Environment.TickCount;

            DataStoreFactory.GetBlobStore().SaveFilesData(
                orgId, repId, objectDatas);

            PerfCounters.BlobPerformance.Counter.LogWriteTime(writeTime);

            log.DebugFormat(
                "Added {0} new ObjectData in {1}ms",
                fileDatas.Count, Environment.TickCount - startTime);
        }

        /// <summary>
        /// Copies the info fields one by one into a new ObjectData and maps the data type to its
        /// default revision data type. DataLen is set only for ObjectDataInfoWithSize; otherwise it
        /// keeps the ObjectData default.
        /// </summary>
        internal static ObjectData BuildObjectDataFromInfo(
            RepId repId,
            long revId,
            BaseObjectDataInfo data,
            ulong segment)
        {
            ObjectData result = new ObjectData();
            result.Data = data.Data;
            result.CompressionType = (short)data.CompressionType;
            result.Segment = segment;
            result.FIdObject = revId;
            result.bLast = data.bLastSegment;
            result.DataType = RevisionDataTypeConverter
                .GetDefaultRevisionDataType(data.DataType);

            if (data is ObjectDataInfoWithSize)
                result.DataLen = ((ObjectDataInfoWithSize)data).Length;

            return result;
        }

        /// <summary>
        /// Keeps one file's data together with its revision id and segment, so the three values
        /// from the parallel arrays stay paired until conversion.
        /// </summary>
        internal class RevisionDataInfo
        {
            internal ObjectDataInfo ObjectData;
            internal long RevId;
            internal ulong Segment;

            internal RevisionDataInfo(
                long revId,
                ObjectDataInfo objData,
                ulong segment)
            {
                ObjectData = objData;
                RevId = revId;
                Segment = segment;
            }

            internal static IList<ObjectData> GetObjectDatas(
                RepId repId, IList revDatas)
            {
                IList<ObjectData> result = new List<ObjectData>();

                // The foreach casts every element to RevisionDataInfo, so revDatas must contain
                // only that type; output order matches input order.
                foreach (RevisionDataInfo revData in revDatas)
                {
                    ObjectData objData = BuildObjectDataFromInfo(
                        repId, revData.RevId, revData.ObjectData, revData.Segment);

                    result.Add(objData);
                }

                return result;
            }
        }
    }
}
