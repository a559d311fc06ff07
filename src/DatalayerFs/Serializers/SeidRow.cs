using System;

using Codice.CM.Common;

namespace DatalayerFs.Serializers
{
    /// <summary>
    /// One SEID (user or group) of a SEID file, with the id that the other rows use for it.
    /// Stored as: Id (Int32), IsGroup (bool), IsActive (bool), Data (string), as jettool reads
    /// it.
    /// </summary>
    internal struct SeidRow
    {
        internal int Id;
        internal string Data;
        internal bool IsGroup;
        internal bool IsActive;

        internal SeidRow(int id, string data, bool isGroup, bool isActive)
        {
            Id = id;
            Data = data;
            IsGroup = isGroup;
            IsActive = isActive;
        }

        internal static readonly SeidRow Empty = new SeidRow(-1, null, false, false);

        internal static bool IsEmpty(ref SeidRow row)
        {
            return row.Id == Empty.Id;
        }

        /// <summary>
        /// The SEID of the row, or null for an empty row.
        /// </summary>
        internal static SEID BuildSeid(SeidRow row)
        {
            if (IsEmpty(ref row))
                return null;

            return new SEID(row.Data, row.IsGroup);
        }
    }
}
