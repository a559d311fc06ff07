using System;

using Codice.CM.Common;
using Codice.CM.Common.Mount;

namespace DatalayerFs.Serializers
{
    internal struct RepositoryRow
    {
        /// <summary>
        /// Id is rebuilt from RepDbId and RepModuleId on every read, so it is never stored on its
        /// own.
        /// </summary>
        internal RepId Id { get { return new RepId(RepDbId, RepModuleId); } }
        internal int RepDbId { get; set; }
        internal int RepModuleId { get; set; }
        internal int OldOrMonWid { get; set; }
        internal int State { get; set; }
        internal int Type { get; set; }
        internal string Name { get; set; }
        internal int NameSeid { get; set; }
        internal int InfoSeid { get; set; }
        internal long LastModified { get; set; }

        /// <summary>
        /// New rows always start in the non-deleted state. The last-modified time is kept as ticks.
        /// </summary>
        internal static RepositoryRow CreateNew(int repId, int repModuleId, string name, int nameSeid, RepositoryInfo repInfo, DateTime lastModified)
        {
            RepositoryRow result = new RepositoryRow();

            result.RepDbId = repId;
            result.RepModuleId = repModuleId;
            result.OldOrMonWid = repInfo.OldOrMountId.ToInt32();
            result.State = RepositoryState_NonDeleted;
            result.Type = (int)repInfo.Type;
            result.Name = name;
            result.NameSeid = nameSeid;
            result.InfoSeid = repInfo.InfoSeid;
            result.LastModified = lastModified.Ticks;

            return result;
        }

        /// <summary>
        /// A row equal to the default struct counts as empty. The type cache relies on this to tell
        /// that ReadFirst found no row.
        /// </summary>
        internal static bool IsEmpty(ref RepositoryRow candidate)
        {
            return candidate.Equals(new RepositoryRow());
        }

        internal const int RepositoryState_NonDeleted = 0;
        internal const int RepositoryState_Deleted = 1;
    }
}
