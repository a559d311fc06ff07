/*
 * Reads revision data from the local repository for a push. It rejects the push when a revision
 * that should hold content comes back unresolved. The constructor records the ids of revisions
 * with non-zero size. Both public readers funnel into DoGetObjectsData, which asks
 * ObjectDataReader for the data. Unresolved zero-size revisions are tolerated. Anything else
 * releases the packet's buffer and throws a CmException naming the branch, or the whole repository
 * when no branch name was given.
 */
namespace Codice.CM.Server.Replication.Data
{
    internal class PushLocalDataReader : IReplicationDataReader
    {
        internal PushLocalDataReader(
            uint orgId,
            Codice.CM.Common.RepId repId,
            string brName,
            Codice.CM.Common.IDataDecryptor decryptor,
            Codice.CM.Common.IDataEncryptor encryptor,
            System.Collections.Generic.List<Codice.CM.Common.RevisionInfo> revInfos,
            Codice.CM.Common.SEID user)
        {
            mOrgId = orgId;
            mRepId = repId;
            mDecryptor = decryptor;
            mEncryptor = encryptor;
            mBrName = brName;
            mUser = user;
            // Computed once here, so later reads are checked against the revision list given at
            // construction.
            mNotEmptyRevIds = GetNotEmptyRevisionIds(revInfos);
        }

        public Codice.CM.Common.Serialization.DataPacket GetObjectData(
            long revId,
            ulong segment)
        {
            // A single revision is read at the requested segment.
            return DoGetObjectsData(mOrgId, new long[] { revId }, new ulong[] { segment });
        }

        public Codice.CM.Common.Serialization.DataPacket GetObjectsData(
            System.Collections.Generic.List<long> revIds)
        {
            // Every revision is read from segment 0; ArrayBuilder fills one entry per id.
            return DoGetObjectsData(mOrgId, revIds.ToArray(),
                Codice.Utils.ArrayBuilder.BuildArray(revIds.Count, (ulong)0));
        }

        Codice.CM.Common.Serialization.DataPacket DoGetObjectsData(
            uint orgId, long[] revIds, ulong[] segments)
        {
            // Every request asks for content data (enData), one type per revision id.
            Codice.CM.Common.EnumDataType[] types =
                Codice.Utils.ArrayBuilder.BuildArray(revIds.Length,
                    Codice.CM.Common.EnumDataType.enData);

            ObjectDataReader.ReaderResult result = ObjectDataReader.GetAllObjectsData(
                orgId, mRepId, revIds, types, segments,
                mDecryptor, mEncryptor, mUser);

            // Returning here hands ownership of the packet to the caller.
            if (!AreRevisionWithDataUnsolved(result.Unsolved, mNotEmptyRevIds))
            {
                 return result.Packet;
            }

            // The buffer is released before throwing, because the caller never receives this
            // packet.
            if (result.Packet != null)
                result.Packet.ReleaseBuffer();

            // An empty or null branch name means the whole repository is being pushed, so a
            // different message key is used.
            if (string.IsNullOrEmpty(mBrName))
            {
                throw new Codice.CM.Common.CmException("PUSH_ALL_NOT_ALLOWED_WITH_MISSING_DATA");
            }

            throw new Codice.CM.Common.CmException("PUSH_BR_NOT_ALLOWED_WITH_MISSING_DATA",
                mBrName);
        }

        static bool AreRevisionWithDataUnsolved(
            System.Collections.Generic.List<Codice.CM.Data.DataRequest> unsolved,
            System.Collections.Generic.HashSet<long> notEmptyRevIds)
        {
            if (unsolved.Count == 0)
            {
                return false;
            }

            // With no sized revisions known, every unresolved request is treated as empty data.
            if (notEmptyRevIds.Count == 0)
            {
                return false;
            }

            foreach (Codice.CM.Data.DataRequest request in unsolved)
            {
                // Unresolved requests are matched by objId against revision ids. For example, with
                // the set {2} and unresolved request ids {1, 2}, this returns true.
                if (notEmptyRevIds.Contains(request.objId))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// For example, revisions (id 1, size 0) and (id 2, size 10) produce {2}.
        /// </summary>
        static System.Collections.Generic.HashSet<long> GetNotEmptyRevisionIds(
            System.Collections.Generic.List<Codice.CM.Common.RevisionInfo> revInfos)
        {
            System.Collections.Generic.HashSet<long> result =
                new System.Collections.Generic.HashSet<long>();

            foreach (Codice.CM.Common.RevisionInfo revInfo in revInfos)
            {
                if (revInfo.Size == 0)
                {
                    continue;
                }

                result.Add(revInfo.Id);
            }

            return result;
        }

        readonly uint mOrgId;
        readonly Codice.CM.Common.RepId mRepId;
        readonly Codice.CM.Common.SEID mUser;
        readonly Codice.CM.Common.IDataDecryptor mDecryptor;
        readonly Codice.CM.Common.IDataEncryptor mEncryptor;
        readonly System.Collections.Generic.HashSet<long> mNotEmptyRevIds;
        readonly string mBrName;
    }
}
