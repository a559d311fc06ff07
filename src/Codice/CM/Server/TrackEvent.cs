/*
 * Records usage events for server operations and hands them to StoreEvent.Async. Entry points
 * build a feature name and an optional colon-separated key=value string. They then go through
 * TrackPlasticFeatureUseEvent or DoTrackEventFromContextInfo to DoTrackEvent, which prefixes
 * organization and user. The organization comes from the configured organizations by id or, for
 * repository events when IsCloud2 is false, from a unique cloud replication source. A disabled
 * store or an empty organization drops the event, and exceptions inside the two Do methods are
 * logged rather than thrown.
 */
using System;
using System.Collections.Generic;
using PlasticPipe;
using Codice.LogWrapper;
using Codice.CM.Common;
using Codice.CM.Common.Serialization;
using Codice.CM.Data;

using CodiceApp.EventTracking;
using Codice.Client.Common.EventTracking;
using CodiceApp.EventTracking.Plastic;

namespace Codice.CM.Server
{
    public static class TrackEvent
    {
        public static void Checkin(uint orgId, RepId repId, CheckinSource ciSource, List<RevisionInfo> revisionInfos, SEID user)
        {
            // The checkin statistics are passed as a lambda, so they are computed only once the
            // store is enabled and an organization was found.
            DoTrackEventFromContextInfo(orgId, repId, EventName.PlasticCheckin, () =>
                CheckinData.GetCheckinExtraInfo(ciSource, revisionInfos), user);
        }

        public static void CreateReview(uint orgId, RepId repId, SEID user)
        {
            // A null result produces an event carrying only organization and user.
            DoTrackEventFromContextInfo(orgId, repId, EventName.PlasticCreateCodeReview, () => { return null; }, user);
        }

        public static void DeleteChangeset(uint orgId, RepId repId, SEID user)
        {
            DoTrackEventFromContextInfo(orgId, repId, EventName.PlasticDeleteChangeset, () => { return null; }, user);
        }

        public static void ArchiveData(uint orgId, RepId repId, SEID user)
        {
            // Reported as a feature-use event but with the organization resolved through the
            // repository, using the same feature=name format that TrackPlasticFeatureUseEvent
            // builds.
            DoTrackEventFromContextInfo(
                orgId,
                repId,
                EventName.PlasticFeatureUse,
                () => { return "feature=archive"; },
                user);
        }

        public static void UnarchiveData(uint orgId, RepId repId, SEID user)
        {
            DoTrackEventFromContextInfo(
                orgId,
                repId,
                EventName.PlasticFeatureUse,
                () => { return "feature=unarchive"; },
                user);
        }

        public static void TrackPurgeRequest(uint orgId, SEID user)
        {
            // GetOrganization runs here, outside the try blocks of the Do methods, so an exception
            // from it reaches the caller.
            TrackPlasticFeatureUseEvent(GetOrganization(orgId), user, "purgerequest", null);
        }

        public static void TrackPurgeDelete(uint orgId, SEID user)
        {
            TrackPlasticFeatureUseEvent(GetOrganization(orgId), user, "purgedelete", null);
        }

        internal static void TrackPurgeReport(uint orgId, SEID user)
        {
            TrackPlasticFeatureUseEvent(GetOrganization(orgId), user, "purgereport", null);
        }

        internal static void TrackPurgeRun(uint orgId, SEID user)
        {
            TrackPlasticFeatureUseEvent(GetOrganization(orgId), user, "purgerun", null);
        }

        internal static void TrackPurgeHistory(uint orgId, SEID user)
        {
            TrackPlasticFeatureUseEvent(GetOrganization(orgId), user, "purgehistory", null);
        }

        /// <summary>
        /// Lock events take an organization name that the caller has already resolved.
        /// </summary>
        internal static void TrackLock(string organization, SEID user)
        {
            TrackPlasticFeatureUseEvent(organization, user, "lock", null);
        }

        internal static void TrackCreateLock(string organization, SEID user)
        {
            TrackPlasticFeatureUseEvent(organization, user, "create lock", null);
        }

        internal static void TrackReleaseLock(string organization, SEID user)
        {
            TrackPlasticFeatureUseEvent(organization, user, "release lock", null);
        }

        internal static void TrackRemoveLock(string organization, SEID user)
        {
            TrackPlasticFeatureUseEvent(organization, user, "remove lock", null);
        }

        internal static void TrackLockErrorAlreadyLocked(string organization, SEID user)
        {
            TrackPlasticFeatureUseEvent(organization, user, "lock error already locked", null);
        }

        internal static void TrackLockErrorOutOfDate(string organization, SEID user)
        {
            TrackPlasticFeatureUseEvent(organization, user, "lock error out of date", null);
        }

        internal static void TrackLockErrorRetainedOutOfDate(string organization, SEID user)
        {
            TrackPlasticFeatureUseEvent(organization, user, "lock error retained out of date", null);
        }

        internal static void TrackLockErrorDifferentBranchOutOfDate(string organization, SEID user)
        {
            TrackPlasticFeatureUseEvent(organization, user, "lock error different branch out of date", null);
        }

        internal static void TrackLockErrorCannotDeleteChangeset(uint orgId, SEID user)
        {
            TrackPlasticFeatureUseEvent(GetOrganization(orgId), user, "lock error cannot delete changeset", null);
        }

        internal static void TrackLockErrorCannotMoveChangeset(uint orgId, SEID user)
        {
            TrackPlasticFeatureUseEvent(GetOrganization(orgId), user, "lock error cannot move changeset", null);
        }

        internal static void TrackLockErrorUsingClientLegacyVersion(string organization, SEID user)
        {
            TrackPlasticFeatureUseEvent(organization, user, "lock error using client legacy version", null);
        }

        internal static void TrackCreateRepository(uint orgId, SEID user, RepositoryType type)
        {
            // The repository type is lowercased, giving extra info repoType=<type name in lower
            // case>.
            TrackPlasticFeatureUseEvent(GetOrganization(orgId), user, "create repo", "repoType=" + type.ToString().ToLower());
        }

        internal static void TrackRestoreRepository(string organization, SEID user, RepositoryType type)
        {
            TrackPlasticFeatureUseEvent(organization, user, "restore repo", "repoType=" + type.ToString().ToLower());
        }

        internal static void TrackDeleteRepository(uint orgId, SEID user, RepositoryType type)
        {
            TrackPlasticFeatureUseEvent(GetOrganization(orgId), user, "delete repo", "repoType=" + type.ToString().ToLower());
        }

        internal static void TrackDeleteBranch(uint orgId, SEID user, DeleteBranchOptions options)
        {
            // HasFlag formats as True or False, unlike the lowercased booleans elsewhere, e.g.
            // deleteChangesets=True.
            string extraInfo = string.Format(
                "deleteChangesets={0}",
                options.HasFlag(DeleteBranchOptions.IncludeChangesets));
            TrackPlasticFeatureUseEvent(GetOrganization(orgId), user, "delete branch", extraInfo);
        }

        internal static void CreateSecuredPath(uint orgId,
            SecuredPathInfo securedPathInfo,
            SEID user)
        {
            TrackPlasticFeatureUseEvent(GetOrganization(orgId), user, "create securedpath", GetSecuredPathExtraInfo(securedPathInfo));
        }

        internal static void DeleteSecuredPath(uint orgId,
            SecuredPathInfo securedPathInfo,
            SEID user)
        {
            TrackPlasticFeatureUseEvent(GetOrganization(orgId), user, "delete securedpath", GetSecuredPathExtraInfo(securedPathInfo));
        }

        internal static void UpdateSecuredPath(uint orgId,
            SecuredPathInfo securedPathInfo,
            SEID user)
        {
            TrackPlasticFeatureUseEvent(GetOrganization(orgId), user, "update securedpath", GetSecuredPathExtraInfo(securedPathInfo));
        }

        internal static void SetPermissions(uint orgId, ObjectInfo objInfo, bool bIsGroup, SEID user)
        {
            // The group flag and the object description are joined by a colon, e.g.
            // isGroup=true:object=repositoryinfo:repoType=<type>.
            TrackPlasticFeatureUseEvent(GetOrganization(orgId), user, "set permissions", "isGroup=" + bIsGroup.ToString().ToLower() + ":" + GetExtraInfoFromObjectInfo(objInfo));
        }

        internal static void RemovePermissions(uint orgId, ObjectInfo objInfo, bool bIsGroup, SEID user)
        {
            TrackPlasticFeatureUseEvent(GetOrganization(orgId), user, "remove permissions", "isGroup=" + bIsGroup.ToString().ToLower() + ":" + GetExtraInfoFromObjectInfo(objInfo));
        }

        internal static void RemoveInheritance(uint orgId, ObjectInfo objInfo, bool bCopy, SEID user)
        {
            TrackPlasticFeatureUseEvent(GetOrganization(orgId), user, "remove inheritance", "copyingPermissions=" + bCopy.ToString().ToLower() + ":" + GetExtraInfoFromObjectInfo(objInfo));
        }

        internal static void AddInheritance(uint orgId, ObjectInfo objInfo, bool bClearPermissions, SEID user)
        { 
            TrackPlasticFeatureUseEvent(GetOrganization(orgId), user, "add inheritance", "clearingPermissions=" + bClearPermissions.ToString().ToLower() + ":" + GetExtraInfoFromObjectInfo(objInfo));
        }

        internal static void ReplaceInheritance(uint orgId, ObjectInfo objInfo, SEID user)
        {
            TrackPlasticFeatureUseEvent(GetOrganization(orgId), user, "replace inheritance", GetExtraInfoFromObjectInfo(objInfo));
        }

        internal static void SetOwner(uint orgId, ObjectInfo objInfo, bool bIsGroup, SEID user)
        {
            TrackPlasticFeatureUseEvent(GetOrganization(orgId), user, "set owner", "isGroup=" + bIsGroup.ToString().ToLower() + ":" + GetExtraInfoFromObjectInfo(objInfo));
        }

        internal static void GrantWorkspaceFullAccess(uint orgId, SEID user)
        {
            TrackPlasticFeatureUseEvent(GetOrganization(orgId), user, "workspace sharing grant full access", null);
        }

        internal static void RevokeWorkspaceFullAccess(uint orgId, SEID user)
        {
            TrackPlasticFeatureUseEvent(GetOrganization(orgId), user, "workspace sharing revoke full access", null);
        }

        internal static void GrantWorkspaceItemAccess(uint orgId, bool bIsDirectory, SEID user)
        {
            // The interpolated bool is not lowercased, so this yields isDirectory=True or
            // isDirectory=False.
            TrackPlasticFeatureUseEvent(GetOrganization(orgId), user, "workspace sharing grant item access", $"isDirectory={bIsDirectory}");
        }

        internal static void RevokeWorkspaceItemAccess(uint orgId, bool bIsDirectory, SEID user)
        {
            TrackPlasticFeatureUseEvent(GetOrganization(orgId), user, "workspace sharing revoke item access", $"isDirectory={bIsDirectory}");
        }

        static string GetExtraInfoFromObjectInfo(ObjectInfo objInfo)
        {
            // Starts with the lowercased runtime type name and adds detail for three types only;
            // e.g. a SecuredPathInfo with a tag and two branches gives
            // object=securedpathinfo:tagged=true:branchesCount=2.
            string data = "object=" + objInfo.GetType().Name.ToLower();

            if (objInfo is RepositoryInfo)
            {
                data += ":repoType=" + ((RepositoryInfo)objInfo).Type.ToString().ToLower();
                return data;
            }
            if (objInfo is ReviewInfo)
            {
                data += ":target=" + ((ReviewInfo)objInfo).TargetType.ToString().ToLower();
                return data;
            }
            if( objInfo is SecuredPathInfo)
            {
                data += ":" + GetSecuredPathExtraInfo((SecuredPathInfo)objInfo);
            }
            return data;
        }

        public static class CheckinData
        {
            internal static string GetCheckinExtraInfo(
                CheckinSource ciSource,
                List<RevisionInfo> revisionInfos)
            {
                // E.g. comment "fix null check", two file revisions and no merge links give
                // wordCountInComment=3:fileCount=2:isMergeResult=False.
                int wordCountInComment = GetWordCountInComment(ciSource.comment);
                int fileCount = GetFileCount(revisionInfos);
                bool bIsMergeResult = IsMergeResult(ciSource.pendingMergeLinks);

                string data = string.Format(
                    "wordCountInComment={0}:fileCount={1}:isMergeResult={2}",
                    wordCountInComment, fileCount, bIsMergeResult);

                // The merge type is appended only for merge results, since GetMergeType returns
                // null without links.
                if (!bIsMergeResult)
                    return data;

                string mergeType = GetMergeType(ciSource.pendingMergeLinks);
                return data + ":mergeType=" + mergeType;
            }

            internal static int GetWordCountInComment(string comment)
            {
                if (string.IsNullOrEmpty(comment))
                    return 0;

                // Only space, CR and LF separate words, so tabs do not; RemoveEmptyEntries stops
                // repeated separators from counting, e.g. "a  b\r\nc" gives 3.
                var delimiters = new char[] { ' ', '\r', '\n' };
                string[] words = comment.Split(delimiters, StringSplitOptions.RemoveEmptyEntries);
                return words.Length;
            }

            internal static int GetFileCount(List<RevisionInfo> revisionInfos)
            {
                int result = 0;

                foreach (RevisionInfo ri in revisionInfos)
                {
                    // Only text and binary file revisions are counted; every other revision type
                    // is skipped.
                    if (ri.Type == EnumRevisionType.enTextFile ||
                        ri.Type == EnumRevisionType.enBinaryFile)
                    {
                        result++;
                    }
                }
                return result;
            }

            internal static bool IsMergeResult(SerializedPendingMergeLinks serializedPendingMergeLinks)
            {
                // A null wrapper, null Data and empty Data all mean the checkin is not a merge.
                var mergeLinks = serializedPendingMergeLinks?.Data;

                if (mergeLinks == null || mergeLinks.Length == 0)
                    return false;

                return true;
            }

            public static string GetMergeType(SerializedPendingMergeLinks serializedPendingMergeLinks)
            {
                var mergeLinks = serializedPendingMergeLinks?.Data;

                if (mergeLinks == null || mergeLinks.Length == 0)
                    return null;

                List<string> linkNames = new List<string>();

                // Keeps each merge type once, in first-seen order, e.g. types A, B, A yield "A,B".
                foreach (var ml in mergeLinks)
                {
                    string linkName = ml.MergeType.ToString();
                    if (linkNames.Contains(linkName))
                        continue;
                    linkNames.Add(linkName);
                }

                return string.Join(",", linkNames);
            }
        }

        private static string GetSecuredPathExtraInfo(SecuredPathInfo securedPathInfo)
        {
            // Only the tag part is lowercased; a null BrIds counts as zero branches, e.g.
            // tagged=false:branchesCount=0.
            string data = $"tagged={!string.IsNullOrEmpty(securedPathInfo.Tag)}".ToLower() + $":branchesCount={securedPathInfo.BrIds?.Length ?? 0}";
            return data;
        }

        internal static void TrackPlasticFeatureUseEvent(
            string organization,
            SEID user,
            string featureName,
            string extraInfo = null)
        {
            DoTrackEvent(
                organization,
                user,
                EventName.PlasticFeatureUse,
                () =>
                {
                    // Built lazily inside the lambda, e.g. feature "lock" with no extra info gives
                    // feature=lock, and with "repoType=x" gives feature=create repo:repoType=x.
                    string data = "feature=" + featureName;

                    if (string.IsNullOrEmpty(extraInfo))
                        return data;

                    return data + ":" + extraInfo;
                });
        }

        static void DoTrackEventFromContextInfo(
            uint orgId,
            RepId repId,
            EventName eventName,
            Func<string> getExtraInfo,
            SEID user)
        {
            try
            {
                // Checked before GetOrganization, which may query replication sources, so a
                // disabled store skips that work; DoTrackEvent checks again because it is also
                // reached directly.
                if (StoreEvent.IsDisabled)
                    return;

                string organization = GetOrganization(orgId, repId);

                // Repositories without a unique cloud source resolve to null and are not tracked.
                if (string.IsNullOrEmpty(organization))
                    return;

                DoTrackEvent(
                    organization,
                    user,
                    eventName,
                    getExtraInfo);
            }
            catch (Exception ex)
            {
                mLog.ErrorFormat("Event tracking failed: {0}", ex.Message);
                mLog.DebugFormat("Stack trace:{0}{1}", Environment.NewLine, ex.StackTrace);
            }
        }

        static void DoTrackEvent(
            string organization,
            SEID user,
            EventName eventName,
            Func<string> getExtraInfo)
        {
            try
            {
                if (StoreEvent.IsDisabled)
                    return;

                if (string.IsNullOrEmpty(organization))
                    return;

                // getExtraInfo runs inside the try, so an exception thrown by the lambda is logged
                // as well; e.g. organization=org1:user=<user data>:feature=lock.
                string extraInfo = GetExtraInfo(
                    organization, user.Data, getExtraInfo());

                StoreEvent.Async(
                    BuildEvent.FromEventData(eventName, EventType.Use, extraInfo));
            }
            catch (Exception ex)
            {
                mLog.ErrorFormat("Event tracking failed: {0}", ex.Message);
                mLog.DebugFormat("Stack trace:{0}{1}", Environment.NewLine, ex.StackTrace);
            }
        }

        static string GetOrganization(uint orgId, RepId repId)
        {
            // When IsCloud2 is true, the name is looked up by orgId alone and repId is not used.
            if (ServerConf.Get().IsCloud2())
                return Organizations.GetOrganizationNameFromId(Organizations.GetIfConfigured(), orgId);

            // Otherwise the repository's replication source servers are asked, and an organization
            // is returned only when IfUnique yields a server.
            List<string> servers = DataQueryFactory.Get().GetReplicationSourceServerNames(orgId, repId);
            PlasticServer cloudServer = GetCloudServer.IfUnique(servers, ServiceLocator.GetBuildPlasticServer());
            if (cloudServer == null)
                return null;
            return cloudServer.Organization;
        }

        static string GetOrganization(uint orgId)
        {
            return Organizations.GetOrganizationNameFromId(
                Organizations.GetIfConfigured(), orgId);
        }

        static string GetExtraInfo(
            string organization,
            string user,
            string extraInfo = null)
        {
            // Organization and user always lead the string, with extra info appended after a colon
            // only when it is non-empty.
            string eventData = string.Format("organization={0}:user={1}", organization, user);

            if (string.IsNullOrEmpty(extraInfo))
                return eventData;

            return eventData + ":" + extraInfo;
        }

        static readonly ILog mLog = LogManager.GetLogger("TrackEvent");
    }
}
