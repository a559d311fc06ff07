using Codice.CM.Common.Mount;
using Codice.CM.Common.Tree;

namespace Codice.CM.Common.Checkin.Partial.SameData
{
    /// <summary>
    /// Removes from a changed tree the checked-out nodes whose content would not really change,
    /// recording each one through the info filler.
    /// </summary>
    public static class SameDataFilter
    {
        /// <summary>
        /// Filters the "same data" nodes from the Tree.
        /// 
        /// Navigates all the tree, checking if any of its nodes fulfills the "same data" condition.
        /// If a node has child, it won't be checked on first instance, but if its children are something
        /// to filter out, the parent will also be filtered.
        /// 
        /// The only exception is for XlinkTreeNodes.
        /// An Xlink TreeNode won't have children (they'll be protected as children of their associated XlinkNode) 
        /// </summary>
        /// <param name="chgTree">The tree containing all the potential "same data" nodes.</param>
        /// <param name="wkXlinkByMountId">This are the xlinks as they are in the workspace.</param>
        /// <param name="infoFiller">It will be called when any node passes the "same data" condition.</param>
        /// <param name="getDownloadedContentHash">If we find a TextFile with different hashes, will ask the local cache for the content</param>
        /// <returns>The updated Tree, without the children "same data" nodes. </returns>
        public static T FilterSameData<T, X>(
            T chgTree, 
            System.Collections.Generic.Dictionary<MountPointId, X> wkXlinkByMountId,
            ISameDataInfoFiller<T> infoFiller,
            IGetDownloadedContentHash<T> getDownloadedContentHash)
                where T : ChangedNode
                where X: Xlink
        {
            // base case
            // it's how all the process ends, when the Tree is null
            if (chgTree == null)
                return null;

            // Check separated for clarity
            // if it's the WORKSPACE_ROOT and fulfills the condition of "same data"
            // call recursively FilterSameDataNode and pass it through
            if (IsSameData(MountPointId.WORKSPACE_ROOT, chgTree, wkXlinkByMountId, getDownloadedContentHash))
            {
                // Here we call the recursive function
                // and try to filter out the child nodes (if they also fulfills the condition)
                chgTree = FilterSameDataNode(MountPointId.WORKSPACE_ROOT, chgTree, chgTree, infoFiller, null);

                // if we filter out everything
                // return null, as the tree has been empty
                if (chgTree == null)
                    return null;
            }

            // Based in FindChangeNodeByPath code
            // (when it finds root, it doesn't go one level deeper, starts in the first child)
            // (it does not loop through the root children)
            if (!chgTree.HasChildren)
                return chgTree;

            // FilterSameDataNode climbs from a removed node to its ancestors through this cache,
            // so every node's parent is stored before the node is tested.
            ParentNodeCache<T> parentCache = new ParentNodeCache<T>();

            // We're not using a recursive function here
            // (it's better for huge trees because recursive function have a limit for cycles)
            // So, we're using this queue to navigate our tree
            var pendingNodes = new System.Collections.Generic.Queue<NodeWithMountId<T>>();

            // Each queued node carries its mount id, so xlinks nested in xlinks build mount ids
            // relative to their parent mount.
            pendingNodes.Enqueue(new NodeWithMountId<T>(MountPointId.WORKSPACE_ROOT, chgTree));
            while (pendingNodes.Count > 0)
            {
                NodeWithMountId<T> item = pendingNodes.Dequeue();

                // this way we start in the "first" child of the workspace_root
                // because "last" is the default insert position of new items.
                for (int i = item.Node.ChildrenCount - 1; i >= 0; i--)
                {
                    // Walking from the last index down keeps lower indices valid when
                    // FilterSameDataNode removes the current child.
                    T child = (T)item.Node.GetChild(i);
                    parentCache.SetNodeParent(child, item.Node);

                    // MountPointId gets more complicated with nested xlinks.
                    MountPointId childMountId = child.Xlinked ? MountPointId.BuildForXlink(child.Xlink.GUID, item.MountId) : item.MountId;

                    // logic-wise, we are doing first the depth, and then the bredth
                    // first we check if the child fulfills the condition of "same data"
                    // if it does we filter it out
                    if (IsSameData(childMountId, child, wkXlinkByMountId, getDownloadedContentHash))
                    {
                        // May remove this child and childless Normal ancestors up to the root;
                        // null means the whole tree was filtered.
                        chgTree = FilterSameDataNode(childMountId, child, chgTree, infoFiller, parentCache);

                        // if we filter out everything
                        // return null, as the tree has been empty
                        if (chgTree == null)
                            return null;
                    }
                    
                    // Then we add found childs to the queue that it's being traversing
                    // So, TreeNodes without children also avoid this bredth logic
                    if (child.HasChildren)
                        pendingNodes.Enqueue(new NodeWithMountId<T>(childMountId, child));
                }
            }

            return chgTree;
        }

        /// <summary>
        /// True only when committing chg would change nothing: checked out, not added, same fs
        /// protection, and matching xlink, directory state or content hash.
        /// </summary>
        static bool IsSameData<T, X>(
            MountPointId mountId,
            T chg,
            System.Collections.Generic.Dictionary<MountPointId, X> wkXlinkByMountId,
            IGetDownloadedContentHash<T> getDownloadedContentHash)
                where T : ChangedNode
                where X: Xlink
        {
            // workspace status change for new items
            // added nodes status have been computed with the ProposalStatusCalculator.
            // ProposalStatusCalculator is not used to compute the status of the workspace items yet.
            if (chg.Added)
                return false;

            // if a change applies it will be checked out
            // do not filter the change out if it user expects it
            // to be applied
            if (!chg.CheckedOut)
                return false;

            // if the item fs protection has changed cannot filter it out
            // because the user expects the change to be applied
            // (in case items where moved, chg.ItemFSProtection has been inherited
            // not setting the real value)
            if (chg.CheckinData != null && chg.CheckinData.ItemFSProtection != -1 && chg.CheckinData.ItemFSProtection != chg.ItemFSProtection)
                return false;

            // xlink change, let's check if it applies to the xlink in the
            // workspace in the mount point we expect
            if (chg.Xlinked)
            {
                // directory checkout needed can be changed by the user before calling
                // isSameData, this means that setting it to true with no other change
                // will commit a checkout
                // result can be not accurate during the filter step, only when finally creating the
                // workspace changes tree
                if (chg.IsDirectory() && IsChangedDirectoryCheckoutNeeded.IsNeeded(chg))
                    return false;

                // A mount with no xlink in the workspace passes null to the checker.
                wkXlinkByMountId.TryGetValue(mountId, out X wkXlink);
                // Same data when the xlink does not differ from the one in the workspace at this
                // mount.
                return !XlinkChangedChecker.IsChanged(chg.Xlink, wkXlink);
            }

            // shelve info revision
            // (using a Shelve as base for a Checkin)
            if (IsShelveRevision(chg.RevInfo))
                return false;

            // directories are not really checked in, in
            // most cases they have no modification at all
            // but yes in case of security changes or
            // ignore rules...
            if (chg.IsDirectory())
                return !IsChangedDirectoryCheckoutNeeded.IsNeeded(chg);

            // if we are in a ChangeNode, it's going to generate a second version of the node
            // so we do not filter out
            // (also, if it has no information, we can't know, so we neither filter out)
            if (chg.CheckinData.Hash.IsEmpty)
                return false;

            // Try to return fast, if we can check with the hashes 
            if (chg.RevInfo.Hash.Equals(chg.CheckinData.Hash))
                return true;

            // Hashes are different, but is it a TextFile? 
            // If not, we can safely do an early return false
            if (chg.RevInfo.Type != EnumRevisionType.enTextFile)
                return false;

            // If we are here, we have a TextFile that's not marked as "same data" yet
            // we need to check its contents and compare them.
            // If the cache is not created, return false right away.
            if (getDownloadedContentHash == null)
                return false;

            // we now try to get the HashInfo. This will download the file contents if it's not in cache.
            if (!getDownloadedContentHash.TryGet(chg, out HashInfo downloadedContentHash))
                return false;

            // We can finally compare the hash independently of the algorithm used to compute them
            return downloadedContentHash.Equals(chg.CheckinData.Hash);

        }

        /// <summary>
        /// Returns null when the root itself was removed, otherwise chgTree. Climbs from chg,
        /// removing each childless Normal node, until a node with children or a non-Normal status
        /// stops it.
        /// </summary>
        static T FilterSameDataNode<T>(
            MountPointId mountId,
            T chg,
            T chgTree,
            ISameDataInfoFiller<T> infoFiller,
            ParentNodeCache<T> parentCache)
                where T : ChangedNode
        {
            // remove the checkout to still be able to
            // compute workspace changes status access for
            // not included in changeset items
            // The first node can only be a TreeNode (a workspace status normal node with its subtree).
            if (!chg.Normal)
            {
                // Non-normal nodes stay in the tree with checkout cleared, so their status can
                // still be computed.
                chg.CheckedOut = false;

                // directories do not have status normal
                // we need to check the parent, but not expand the
                // subtree
                return chgTree;
            }

            while (chg != null)
            {
                // the parent has been changed and caused some other node to
                // cause a filter operation
                // avoid checking the rest of the tree
                if (!chg.Normal)
                    return chgTree;

                // directories can contain children
                // if any child must be included in the changeset
                // the whole directory tree is filtered out from the changeset tree that is being built
                if (chg.HasChildren)
                {
                    // A directory that still needs its checkout keeps it; otherwise the checkout
                    // is cleared. Either way the climb stops here.
                    if (chg.CheckedOut && IsChangedDirectoryCheckoutNeeded.IsNeeded(chg))
                        return chgTree;

                    chg.CheckedOut = false;
                    return chgTree;
                }

                // Recorded before removal, under the mount id the node lives in.
                infoFiller.AddFilteredChange(
                    mountId, chg.RevInfo.ItemId, chg);

                // Reaching the root means everything was filtered out.
                if (chg == chgTree)
                    return null;

                // Because XLink child nodes are disjoint in the tree,
                // we need to climb back to the XLink node (the Parent of the node being filtered).
                // The cache will tell us the parent of an Xlink child node.
                if (chg.Xlinked)
                {
                    // An xlink node lives in the parent mount, so the id steps up before the xlink
                    // change is recorded and before the climb continues.
                    mountId = mountId.Parent;
                    infoFiller.AddFilteredXlinkChange(
                        mountId, chg.Xlink.GUID, chg);
                }

                // The parent was stored during the walk; the root never reaches here because of
                // the check above.
                parentCache.TryGetParent(chg, out T parent);

                // Once the child is gone the parent is tested next, and is removed too only if it
                // is now childless and Normal.
                parent.RemoveChild(chg);
                chg = parent;
            }

            return null;
        }

        /// <summary>
        /// Negative branch ids mark shelve revisions, which are never filtered.
        /// </summary>
        static bool IsShelveRevision(RevisionInfo revInfo)
        {
            return revInfo.BranchId < 0;
        }
    }
}
