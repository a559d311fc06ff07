/*
 * Indexes a changed-node tree by mount and item id so later steps can ask whether an item changed,
 * read its checkin data and build its paths. Build fills the index in one recursive pass: nodes
 * under the workspace root go into one dictionary, and each xlinked node with children starts a
 * new dictionary under a mount id built from the xlink GUID and the enclosing mount. A shared
 * ParentNodeCache records each child's parent, which GetNodePath uses for local and cm paths. Move
 * sources are left out of the index, so an item is found at its destination.
 */
using System.Collections.Generic;

using Codice.CM.Common.Mount;
using Codice.CM.Common.Partial;
using Codice.CM.Common.Tree;
using Codice.CM.Common.Checkin.Partial.DifferencesApplier;

using Codice.CM.Common;
namespace Codice.CM.Common.Checkin.Partial { 
 
public class CheckinChangesFinder<T> :
    IChangesFinder,
    ILocalCmPathResolver,
    IUpdateCiDataFsProtection
    where T : ChangedNode
{
    /// <summary>
    /// Private so instances come only from Build, which fills the caches.
    /// </summary>
    CheckinChangesFinder()
    {
        mItemCache = new Dictionary<MountPointId, Dictionary<object, T>>();
        mParentNodeCache = new ParentNodeCache<T>();
    }

    public static CheckinChangesFinder<T> Build(
        T chgTree)
    {
        CheckinChangesFinder<T> result = new CheckinChangesFinder<T>();

        result.FillCache(chgTree);

        return result;
    }

    public CheckinItemData GetCiData(
        MountPointId mountId, object itemId)
    {
        T chg = GetChgNode(mountId, itemId);

        if (chg == null)
            return null;

        return chg.CheckinData;
    }

    public bool IsItemChanged(
        MountPointId mountId, object itemId)
    {
        Dictionary<object, T> mountItemCache;
        if (!mItemCache.TryGetValue(mountId, out mountItemCache))
            return false;

        return mountItemCache.ContainsKey(itemId);
    }

    /// <summary>
    /// Collects local paths of files in confirmed mounts only, skipping deleted nodes, move sources
    /// and directories.
    /// </summary>
    public List<string> GetConfirmedFilePaths(
        string basePath, char pathSeparator,
        ConfirmedMounts confirmedMounts)
    {
        basePath = GetCleanBasePathToCombine(basePath, pathSeparator);

        List<string> result = new List<string>();
        foreach (MountPointId mountId in mItemCache.Keys)
        {
            if (!confirmedMounts.IsConfirmed(mountId))
                continue;

            Dictionary<object, T> cache = mItemCache[mountId];

            foreach(T chg in cache.Values)
            {
                if (chg.Deleted)
                    continue;

                if (chg.MovedSrc)
                    continue;

                if (chg.IsDirectory())
                    continue;

                result.Add(basePath + 
                    GetNodePath.GetFullPath(chg, mParentNodeCache, pathSeparator));
            }
        }

        return result;
    }

    internal string GetChangePath(
        string basePath, char pathSeparator,
        MountPointId mountId, object itemId)
    {
        T chg = GetChgNode(mountId, itemId);
        if (chg == null)
            return null;

        basePath = GetCleanBasePathToCombine(basePath, pathSeparator);

        return basePath + GetNodePath.GetFullPath(
            chg, mParentNodeCache, pathSeparator);
    }

    internal string GetChangeCmPath(
        MountPointId mountId, object itemId)
    {
        T chg = GetChgNode(mountId, itemId);
        if (chg == null)
            return null;

        return GetNodePath.GetFullCmPath(chg, mParentNodeCache);
    }

    /// <summary>
    /// The xlink node lives in the parent mount's dictionary under the id held in the mount id, so
    /// it is looked up there for its repository spec and cm path.
    /// </summary>
    internal MountPointWithPath GetXlinkMountPointWithPath(
        MountPointId mountId)
    {
        T chg = GetChgNode(mountId.Parent, mountId.Id);
        if (chg == null)
            return null;

        return new MountPointWithPath(
            mountId, chg.Xlink.RepSpec,
            GetNodePath.GetFullCmPath(chg, mParentNodeCache));
    }

    /// <summary>
    /// Returns a new list, so callers can change it without touching the cache; an unknown mount
    /// gives an empty list.
    /// </summary>
    internal List<T> GetChangesByMount(
        MountPointId mountId)
    {
        Dictionary<object, T> mountItemCache;
        if (!mItemCache.TryGetValue(mountId, out mountItemCache))
            return new List<T>(0);

        return new List<T>(mountItemCache.Values);
    }

    string ILocalCmPathResolver.GetItemCmPath(
        MountPointId mountId, object itemId)
    {
        T chg = GetChgNode(mountId, itemId);
        if (chg == null)
            return null;

        return GetNodePath.GetFullCmPath(chg, mParentNodeCache);
    }

    /// <summary>
    /// Does nothing when the item is unknown or has no checkin data.
    /// </summary>
    void IUpdateCiDataFsProtection.Update(
        MountPointId mountId, object itemId, int fsProtection)
    {
        T chg = GetChgNode(mountId, itemId);
        if (chg == null)
            return;

        if (chg.CheckinData == null)
            return;

        chg.CheckinData.ItemFSProtection = fsProtection;
    }

    T GetChgNode(MountPointId mountId, object itemId)
    {
        Dictionary<object, T> mountItemCache;
        if (!mItemCache.TryGetValue(mountId, out mountItemCache))
            return default(T);

        T result;
        if (mountItemCache.TryGetValue(itemId, out result))
            return result;

        return default(T);
    }

    void FillCache(T chgTree)
    {
        Dictionary<object, T> cache = new Dictionary<object, T>();

        mItemCache.Add(MountPointId.WORKSPACE_ROOT, cache);

        FillCache(MountPointId.WORKSPACE_ROOT, chgTree, cache);
    }

    void FillCache(
        MountPointId mountId,
        T chgNode,
        Dictionary<object, T> mountItemCache)
    {
        // A move source and its whole subtree are not indexed.
        if (chgNode.MovedSrc)
            return;

        AddNodeToCache(chgNode, mountItemCache);

        if (!chgNode.HasChildren)
            return;

        // The xlink node stays in the enclosing mount under ItemId and also becomes the root of
        // its own mount under RevInfo.ItemId, the key ChangesCleaner uses for a mount root. Its
        // descendants go only into the new dictionary.
        if (chgNode.Xlinked)
        {
            mountId = MountPointId.BuildForXlink(
                chgNode.Xlink.GUID, mountId);

            mountItemCache = new Dictionary<object, T>();
            // Dictionary.Add throws if the same xlink mount id is built twice.
            mItemCache.Add(mountId, mountItemCache);
            mountItemCache.Add(chgNode.RevInfo.ItemId, chgNode);
        }

        foreach (T child in chgNode.Children)
        {
            mParentNodeCache.SetNodeParent(child, chgNode);
            FillCache(mountId, child, mountItemCache);
        }
    }

    /// <summary>
    /// Drops one trailing separator before the node path is appended; for example "c:\wk\" with '\'
    /// becomes "c:\wk". Other strings, including an empty one, are returned as they are.
    /// </summary>
    static string GetCleanBasePathToCombine(
        string basePath, char pathSeparator)
    {
        if (basePath.Length > 0 &&
            basePath[basePath.Length - 1] == pathSeparator)
            return basePath.Substring(0, basePath.Length -1);

        return basePath;
    }

    /// <summary>
    /// Two nodes may share an item id only as a deleted and a copied pair, in either order, and the
    /// copied one is kept; any other duplicate throws.
    /// </summary>
    static void AddNodeToCache(T toCache, Dictionary<object, T> cache)
    {
        T cachedNode;
        if (!cache.TryGetValue(toCache.ItemId, out cachedNode))
        {
            cache.Add(toCache.ItemId, toCache);
            return;
        }

        if (cachedNode.Copied && toCache.Deleted)
            return;

        if (cachedNode.Deleted && toCache.Copied)
        {
            cache[toCache.ItemId] = toCache;
            return;
        }

        throw new System.Exception("Unexpected duplicated item found in changed tree.");
    }

    readonly Dictionary<MountPointId, Dictionary<object, T>> mItemCache;
    readonly ParentNodeCache<T> mParentNodeCache;
}
}
