/*
 * Reads and writes a per-repository timestamp, kept in an internal attribute, that records when
 * tree security last changed. Get reads that attribute and falls back to the timestamp of
 * changeset zero when it is missing. UpdateForObjectInfo routes by object kind. A server object
 * updates every repository of the listed types in the organization. A repository updates itself
 * and the repositories inside it. A branch or secured path updates its own repository.
 */
using System.Collections.Generic;

using Codice.CM.Common;
using Codice.CM.Data;
using Codice.CM.Server;

using SEIDConsts = Codice.CM.Common.SEIDConsts;

namespace SecurityManager
{
    public class LastTreesSecurityModifiedTime
    {
        internal static long Get(uint orgId, RepId repId)
        {
            long time;
            if (DataQueryFactory.Get().TryGetObjectTimestamp(orgId, repId, InternalAttributes.TreesSecurityTimestamp.Guid,
                    ObjectType.Attribute, out time))
                return time;

            // With no stored attribute, the timestamp of changeset zero is used instead, so a
            // repository with no recorded security change still yields a time.
            DataQueryFactory.Get().TryGetObjectTimestamp(orgId, repId, InternalGuids.ChangesetZero,
                ObjectType.ChangeSet, out time);

            return time;
        }

        internal static void UpdateForObjectInfo(uint orgId, ObjectInfo objInfo, long timestamp)
        {
            if (objInfo is RepositoryServerInfo)
            {
                UpdateForOrganization(orgId, timestamp);
                return;
            }

            if (objInfo is RepositoryInfo)
            {
                RepositoryInfo repInfo = (RepositoryInfo)objInfo;

                // An Unknown type is looked up by id first, since the type decides below whether
                // the repository's own timestamp is written.
                RepositoryType repType = repInfo.Type == RepositoryType.Unknown ?
                    RepositoryQueryFactory.Get().GetRepositoryTypeByRepId(orgId, repInfo.Id) :
                    repInfo.Type;

                UpdateForRepository(orgId, repInfo.Id, timestamp, repType);
                return;
            }

            if (objInfo is BranchInfo || objInfo is SecuredPathInfo)
                Update(orgId, ((RepObjectInfo)objInfo).RepId, timestamp);
        }

        internal static void UpdateForRepository(
            uint orgId, RepId repId, long timestamp, RepositoryType type)
        {
            // The type filter applies only to this repository; repositories inside it are updated
            // whatever their type.
            if (RepositoryTypesToUpdate.Contains(type))
                Update(orgId, repId, timestamp);

            List<RepId> reposInside = RepositoryQueryFactory.Get().GetRepositoryIdListInsideRepository(
                orgId, repId, false);

            foreach (RepId repIdInside in reposInside)
                Update(orgId, repIdInside, timestamp);
        }

        internal static void UpdateForOrganization(uint orgId, long timestamp)
        {
            List<RepId> repositories = RepositoryQueryFactory.Get().
                GetRepIdListByTypes(orgId, RepositoryTypesToUpdate);

            foreach (RepId rep in repositories)
                Update(orgId, rep, timestamp);
        }

        internal static void Update(uint orgId, RepId repId, long timestamp)
        {
            DataStoreFactory.Get().CreateOrUpdateTimestampForInternalAttribute(
                orgId, repId,
                InternalAttributes.TreesSecurityTimestamp.Name,
                InternalAttributes.TreesSecurityTimestamp.Guid,
                SEIDConsts.EVERYBODY_SEID,
                timestamp);
        }

        /// <summary>
        /// Shared by UpdateForRepository and UpdateForOrganization to choose which repositories get
        /// their own timestamp.
        /// </summary>
        static HashSet<RepositoryType> RepositoryTypesToUpdate =
            new HashSet<RepositoryType>()
            {
                RepositoryType.NonSmartReplica,
                RepositoryType.Smart
            };
    }
}
