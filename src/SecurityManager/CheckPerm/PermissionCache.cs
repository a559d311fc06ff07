/*
 * Caches computed permissions per organization, keyed by repository, object id and a small integer
 * assigned to each SEID. Get hands out one instance per organization. On multi-instance servers,
 * each instance gets a reset control file: a reset here calls NotifyReset, and a reset signalled
 * there makes the next checked read or write drop the whole local cache. Each instance guards its
 * dictionaries with mSyncLock, while SEID keys come from one static table under its own lock. The
 * "WithouCheckIsUpToDate" get/add pair skips the reset check, so a caller runs EnsureIsUpToDate
 * once before a batch of them.
 */
using System.Collections.Concurrent;
using System.Collections.Generic;

using Codice.CM.Common;
using Codice.CM.Server;
using Codice.LogWrapper;

namespace SecurityManager.CheckPerm
{
    public class PermissionCache
    {
        /// <summary>
        /// Null unless the server is multi-instance; every use checks for null first.
        /// </summary>
        private readonly MultiInstanceResetControlFile mMultiInstanceControlFile;

        /// <summary>
        /// The control path is built from the organization id, RepId.Invalid and "permission", so
        /// all repositories of one organization share one reset signal.
        /// </summary>
        public static PermissionCache Get(uint orgId)
        {
            return mPermissionCacheByOrgId.GetOrAdd(orgId, (a) => new PermissionCache(
                ServerConf.Get().IsMultiInstanceServer() ?
                new MultiInstanceResetControlFile(ShareFolder.Get().GetControlPathForRepCache(a, RepId.Invalid, "permission")) :
                null));
        }

        /// <summary>
        /// Only drops the registry entry; a caller still holding the old instance keeps using it,
        /// and the next Get builds a fresh, empty one.
        /// </summary>
        public static void ClearOrganization(uint orgId)
        {
            PermissionCache cache;
            mPermissionCacheByOrgId.TryRemove(orgId, out cache);
        }

        public static void ClearAllOrganizations()
        {
            mPermissionCacheByOrgId.Clear();
        }

        /// <summary>
        /// Null means a miss in every case: caches disabled, no entry, an SOT that is none of the
        /// three handled kinds, or a cache that was out of date and has just been cleared.
        /// </summary>
        public Permission GetSotPermission(SOT sot, SEID seid)
        {
            if (ServerConf.Get().AreCachesDisabled())
                return null;

            SOTRepObject objSot = sot as SOTRepObject;
            if (objSot != null)
                return GetPermission(objSot.RepId, objSot.ObjId, seid, true);

            SOTRepository repSot = sot as SOTRepository;
            if (repSot != null)
                return GetPermission(repSot.RepId, REPOSITORY_OBJ_ID, seid, true);

            SOTRepositoryServer repServerSot = sot as SOTRepositoryServer;
            if (repServerSot == null)
                return null;

            // Server-wide permissions live under RepId.Invalid with SERVER_OBJ_ID, separate from
            // any real repository.
            return GetPermission(RepId.Invalid, SERVER_OBJ_ID, seid, true);
        }

        /// <summary>
        /// Mirrors GetSotPermission: the same SOT kinds map to the same (repository, object id)
        /// slots, so whatever is added here can be found there.
        /// </summary>
        public void AddSotPermission(
            SOT sot, SEID seid, Permission perm)
        {
            if (ServerConf.Get().AreCachesDisabled())
                return;

            SOTRepObject objSot = sot as SOTRepObject;
            if (objSot != null)
            {
                AddPermission(objSot.RepId, objSot.ObjId, seid, perm, true);
                return;
            }

            SOTRepository repSot = sot as SOTRepository;
            if (repSot != null)
            {
                AddPermission(repSot.RepId, REPOSITORY_OBJ_ID, seid, perm, true);
                return;
            }

            SOTRepositoryServer repServerSot = sot as SOTRepositoryServer;
            if (repServerSot == null)
                return;

            AddPermission(RepId.Invalid, SERVER_OBJ_ID, seid, perm, true);
        }

        /// <summary>
        /// Other instances are told to reset before the local entries go. Locally only this
        /// repository's objects are cleared; its inner dictionary stays in the outer map, emptied.
        /// </summary>
        public void ClearRepository(RepId repId)
        {
            mLog.DebugFormat("The permissions cache was cleared for repository rep_{0}", repId);
            lock (mSyncLock)
            {
                if (mMultiInstanceControlFile != null)
                    mMultiInstanceControlFile.NotifyReset();

                Dictionary<long, Dictionary<int, Permission>> repCache;
                if (!mPermissionsCacheByRepId.TryGetValue(repId, out repCache))
                    return;

                repCache.Clear();
            }
        }

        public void Clear()
        {
            // NotifyReset is called under the lock before ClearAll, so a reset here also
            // invalidates the caches of the other instances.
            mLog.Debug("The permissions cache was cleared");
            lock (mSyncLock)
            {
                if (mMultiInstanceControlFile != null)
                    mMultiInstanceControlFile.NotifyReset();

                ClearAll();
            }
        }

        /// <summary>
        /// Lets a caller pay for one reset check and then use the unchecked get/add methods for a
        /// whole loop.
        /// </summary>
        internal void EnsureIsUpToDate()
        {
            lock (mSyncLock)
            {
                if (!IsOutOfDate(mMultiInstanceControlFile))
                    return;

                ClearAll();
            }
        }

        internal Permission GetRepositoryPermissionWithouCheckIsUpToDate(RepId repId, SEID seid)
        {
            if (ServerConf.Get().AreCachesDisabled())
                return null;

            return GetPermission(repId, REPOSITORY_OBJ_ID, seid, false);
        }

        internal void AddRepositoryPermissionWithouCheckIsUpToDate(
            RepId repId, SEID seid, Permission perm)
        {
            if (ServerConf.Get().AreCachesDisabled())
                return;

            AddPermission(repId, REPOSITORY_OBJ_ID, seid, perm, false);
        }

        /// <summary>
        /// When out of date, it clears everything and reports a miss rather than returning an entry
        /// that may be stale.
        /// </summary>
        Permission GetPermission(
            RepId repId, long objId, SEID seid, bool bCheckIsUpToDate)
        {
            lock (mSyncLock)
            {
                if (bCheckIsUpToDate && IsOutOfDate(mMultiInstanceControlFile))
                {
                    ClearAll();
                    return null;
                }

                return GetPermissionFromCache(
                    mPermissionsCacheByRepId, repId, objId, seid);
            }
        }

        /// <summary>
        /// It clears before inserting, so the entry added in this call survives the reset.
        /// </summary>
        void AddPermission(
            RepId repId, long objId, SEID seid, Permission perm, bool bCheckIsUpToDate)
        {
            lock (mSyncLock)
            {
                if (bCheckIsUpToDate && IsOutOfDate(mMultiInstanceControlFile))
                    ClearAll();

                AddPermissionToCache(
                    mPermissionsCacheByRepId, repId, objId, seid, perm);
            }
        }

        static bool IsOutOfDate(MultiInstanceResetControlFile controlFile)
        {
            return controlFile != null && controlFile.IsResetNeeded();
        }

        /// <summary>
        /// Inner dictionaries are emptied, not removed. UpdateLocalResetTime records that this
        /// instance has caught up, so IsResetNeeded stops reporting until another reset arrives.
        /// </summary>
        void ClearAll()
        {
            foreach (var repCache in mPermissionsCacheByRepId.Values)
                repCache.Clear();

            if (mMultiInstanceControlFile == null)
                return;

            mMultiInstanceControlFile.UpdateLocalResetTime();
        }

        /// <summary>
        /// A two-level lookup (repository, then object id) followed by the SEID key; any missing
        /// level returns null.
        /// </summary>
        static Permission GetPermissionFromCache(
            Dictionary<RepId, Dictionary<long,
            Dictionary<int, Permission>>> indexedCache,
            RepId repId, long objId, SEID seid)
        {
            Dictionary<long, Dictionary<int, Permission>> repCache;
            if (!indexedCache.TryGetValue(repId, out repCache))
                return null;

            Dictionary<int, Permission> objPerms;
            if (!repCache.TryGetValue(objId, out objPerms))
                return null;

            // Lookups use a key assigned per distinct SEID by GetSeidKey. AddPermissionToCache
            // must build the key the same way.
            int key = GetSeidKey(seid);
            Permission perm;
            if (objPerms.TryGetValue(key, out perm))
                return perm;

            return null;
        }

        /// <summary>
        /// Creates missing repository and object levels on demand, and replaces any permission
        /// already stored for the same SEID key.
        /// </summary>
        static void AddPermissionToCache(
            Dictionary<RepId, Dictionary<long,
            Dictionary<int, Permission>>> indexedCache,
            RepId repId, long objId, SEID seid, Permission permission)
        {
            Dictionary<long, Dictionary<int, Permission>> repCache;
            if (!indexedCache.TryGetValue(repId, out repCache))
            {
                repCache = new Dictionary<long, Dictionary<int, Permission>>();
                indexedCache[repId] = repCache;
            }

            Dictionary<int, Permission> objPerms;
            if (!repCache.TryGetValue(objId, out objPerms))
            {
                objPerms = new Dictionary<int, Permission>();
                repCache[objId] = objPerms;
            }

            int key = GetSeidKey(seid);
            objPerms[key] = permission;
        }

        /// <summary>
        /// Keys are handed out in order of first sight: the first SEID gets 0 and the next new one
        /// gets 1. Count serves as the next key because entries are never removed. The table is
        /// static, so it is shared by all organizations.
        /// </summary>
        static int GetSeidKey(SEID seid)
        {
            lock (mSeidKeys)
            {
                int key;
                if (!mSeidKeys.TryGetValue(seid, out key))
                {
                    key = mSeidKeys.Count;
                    mSeidKeys[seid] = key;
                }
                return key;
            }
        }

        static readonly Dictionary<SEID, int> mSeidKeys = new Dictionary<SEID, int>();

        /// <summary>
        /// One PermissionCache per organization id, filled lazily by Get and emptied by
        /// ClearOrganization or ClearAllOrganizations.
        /// </summary>
        static readonly ConcurrentDictionary<uint, PermissionCache> mPermissionCacheByOrgId =
            new ConcurrentDictionary<uint, PermissionCache>();

        static readonly ILog mLog = LogManager.GetLogger("Security");

        readonly object mSyncLock = new object();
        /// <summary>
        /// Maps repository to object id to SEID key to Permission; it is only touched while
        /// mSyncLock is held.
        /// </summary>
        readonly Dictionary<RepId, Dictionary<long, Dictionary<int, Permission>>> mPermissionsCacheByRepId;
        /// <summary>
        /// Reserved object ids under which repository-level and server-level permissions are stored
        /// beside the per-object entries.
        /// </summary>
        const long REPOSITORY_OBJ_ID = -2L;
        const long SERVER_OBJ_ID = 0L;

        /// <summary>
        /// Private: instances come only from Get, one per organization.
        /// </summary>
        PermissionCache(MultiInstanceResetControlFile controlFile)
        {
            mPermissionsCacheByRepId = new Dictionary<RepId,
                Dictionary<long, Dictionary<int, Permission>>>();
            mMultiInstanceControlFile = controlFile;
        }
    }
}
