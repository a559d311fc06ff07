/*
 * Copies the fields of a secured path row into a new SecuredPathInfo or subtype. The owner is
 * resolved through the SEID cache for the given repository, and the affected branch ids are
 * widened to long. The list form applies the same copy to each row in order.
 */
using System;
using System.Collections.Generic;

using Codice.CM.Common;

using DatalayerFs.Caches;
using DatalayerFs.Serializers;

namespace DatalayerFs
{
    /// <summary>
    /// Builds secured path infos (or their extended form, which adds branch names later) from the
    /// rows of a repository's secured paths file.
    /// </summary>
    internal static class SecuredPathInfoBuilder
    {
        internal static T BuildSecuredPathInfo<T>(
            uint orgId, RepId repId, ref SecuredPathRow row, SeidCache seidCache)
            where T : SecuredPathInfo, new()
        {
            T result = new T();
            result.Id = row.Id;
            result.RepId = repId;
            result.Path = row.Path;
            result.Tag = row.Tag;
            result.FIdAcl = row.AclId;
            result.FIdOwner = row.OwnerId;
            result.Owner = seidCache.GetRepositorySeid(orgId, repId, row.OwnerId);
            // The stored timestamp is taken as ticks.
            result.UtcTimeStamp = new DateTime(row.Timestamp);

            // A null branch array becomes an empty one; for {3, 7}, BrIds becomes {3L, 7L}.
            int[] branches = row.AffectedBranches ?? new int[0];
            result.BrIds = new long[branches.Length];
            for (int i = 0; i < branches.Length; i++)
                result.BrIds[i] = branches[i];

            return result;
        }

        internal static List<T> BuildSecuredPathInfoList<T>(
            uint orgId, RepId repId, List<SecuredPathRow> rows, SeidCache seidCache)
            where T : SecuredPathInfo, new()
        {
            List<T> result = new List<T>(rows.Count);

            for (int i = 0; i < rows.Count; i++)
            {
                // A list element comes back as a copy, so each row goes into a local before it is
                // passed by ref.
                SecuredPathRow row = rows[i];
                result.Add(BuildSecuredPathInfo<T>(orgId, repId, ref row, seidCache));
            }

            return result;
        }
    }
}
