/*
 * Declares the write side for file content: saving, removing, inserting packets, archiving and
 * restoring. Every member is scoped by an organization id and a RepId and returns void, so an
 * implementation can signal failure only by throwing.
 */
using System.Collections.Generic;

using Codice.CM.Common;
using Codice.CM.Common.Serialization;

namespace Codice.CM.Data
{
    /// <summary>
    /// Represents a blob store that keeps only the data of the objects in a database.
    /// </summary>
    public interface IBlobStore
    {
        void RemoveFilesData(
            uint orgId, RepId repId, IList<long> revIds, bool bIsDataMoved);

        void RemoveFilesDataImmediately(
            uint orgId, RepId repId, IList<long> revIds);

        void SaveFilesData(
            uint orgId, RepId repId, IList<ObjectData> fileDatas);

        void InsertDataPacket(
            uint orgId, RepId repId, DataPacket packet,
            IObjectTranslator translator, bool bCheckDataExists);

        /// <summary>
        /// Unlike the other members, which address revisions by long ids or pass object data, this
        /// one takes ArchiveSegment entries under a Guid volume.
        /// </summary>
        void ArchiveData(
            uint orgId, RepId repId, ArchiveSegment[] segments,
            System.Guid volume, string comment, string baseFileName);

        void UnarchiveData(uint orgId, RepId repId, long[] revIds);
    }
}
