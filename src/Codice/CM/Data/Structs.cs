/*
 * Small value types for data transfer: upload info, an object-and-segment key with value equality,
 * a read entry that pairs an object id with such a key, and a data request.
 */
using System;

using Codice.CM.Common;

namespace Codice.CM.Data
{
    public struct FileToUploadInfo
    {
        public readonly Guid Id;
        public readonly int NewRevisionId;
        public readonly int NumSegments;
        public readonly long TotalSize;
        public readonly HashInfo Hash;

        /// <summary>
        /// Complete only when neither TotalSize nor NumSegments is -1.
        /// </summary>
        public bool IsComplete { get { return TotalSize != -1 && NumSegments != -1; } }

        /// <summary>
        /// A default-constructed instance has Guid.Empty as Id, so it reads as empty.
        /// </summary>
        public bool IsEmpty { get { return Id == Guid.Empty; } }

        public FileToUploadInfo(Guid id, int newRevId, int numSegments, long totalSize, HashInfo hash)
        {
            Id = id;
            NewRevisionId = newRevId;
            NumSegments = numSegments;
            TotalSize = totalSize;
            Hash = hash;
        }
    }

    public struct DataObjIdPlusSegment : IEquatable<DataObjIdPlusSegment>
    {
        public readonly long ObjId;
        public readonly ulong Segment;

        public DataObjIdPlusSegment(long objId, ulong segment)
        {
            this.ObjId = objId;
            this.Segment = segment;
        }

        public override bool Equals(object obj)
        {
            if (obj == null)
            {
                return false;
            }
            if (!(obj is DataObjIdPlusSegment))
            {
                return false;
            }
            return Equals((DataObjIdPlusSegment)obj);
        }

        /// <summary>
        /// Two keys are equal only when both ObjId and Segment match.
        /// </summary>
        public bool Equals(DataObjIdPlusSegment other)
        {
            if (this.ObjId != other.ObjId)
            {
                return false;
            }
            if (this.Segment != other.Segment)
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// Hashes ObjId alone, so every segment of one object shares a hash; this stays consistent
        /// with Equals because equal keys always have equal ObjId.
        /// </summary>
        public override int GetHashCode()
        {
            return ObjId.GetHashCode();
        }
    }

    public struct ReadDataObjIdPlusSegment
    {
        public readonly long ObjId;
        public readonly DataObjIdPlusSegment Data;

        /// <summary>
        /// objId is stored directly, while dataObjId and segment form the nested key.
        /// </summary>
        public ReadDataObjIdPlusSegment(long objId, long dataObjId, ulong segment)
        {
            this.ObjId = objId;
            Data = new DataObjIdPlusSegment(dataObjId, segment);
        }
    }

    public class DataRequest
    {
        public long objId;
        public EnumDataType type;
        public ulong segment;
    }
}
