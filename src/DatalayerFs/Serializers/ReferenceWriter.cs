using System.Collections.Generic;

using Codice.CM.Data;

namespace DatalayerFs.Serializers
{
    /// <summary>
    /// Writes ReferenceRow rows: objects that a replication names but does not bring yet. Their
    /// ids are stored negated, so they never clash with the ids of real rows.
    /// </summary>
    internal static class ReferenceWriter
    {
        internal static void Write(List<DataObjectBase> references, IMemoryMappedStorageFile file)
        {
            ReferenceRow[] rows = new ReferenceRow[references.Count];

            for (int i = 0; i < references.Count; i++)
            {
                rows[i].Id = -(int)references[i].ObjId;
                rows[i].IsFixed = false;

                unsafe
                {
                    fixed (byte* guid = rows[i].Guid)
                        WriteGuid.ToRowField(references[i].GUID, guid);
                }
            }

            RowFile<ReferenceRow>.Append(rows, file);
        }

        /// <summary>
        /// The referenced objects arrived: their references are fixed.
        /// </summary>
        internal static void Fix(List<int> ids, IMemoryMappedStorageFile file)
        {
            HashSet<int> fixedIds = new HashSet<int>(ids);

            RowFile<ReferenceRow>.Update(
                new PredicateCondition<ReferenceRow>((ref ReferenceRow r) => !r.IsFixed && fixedIds.Contains(-r.Id)),
                file,
                IsLive,
                (ref ReferenceRow r) => r.IsFixed = true);
        }

        static bool IsLive(ref ReferenceRow row)
        {
            return !ReferenceRow.IsEmpty(ref row);
        }
    }
}
