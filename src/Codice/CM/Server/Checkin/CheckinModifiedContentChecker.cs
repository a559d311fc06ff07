using System;
using System.Collections.Generic;

using Codice.CM.Common;
using Codice.CM.Common.Tree;
using Codice.CM.Server.Diff;

namespace Codice.CM.Server.Checkin
{
    public class CheckinModifiedContentChecker
    {
        //This class has to know when an item has been modified 
        //despite of having been copied from the status tree of the workspace
        //This have to be done because server has already copied items 
        //from the source and only looks on the server version of the tree
        //that does not track the status of the original tree.
        public CheckinModifiedContentChecker(
            ITreeProvider treeProvider)
        {
            mTreeProvider = treeProvider;
            //Modified item dirs contain at least one modified child
            mModifiedCopiedDirectories = new Dictionary<ChangedNode, bool>();
        }

        /// <summary>
        /// Order matters: xlinks first, then files by hash, then non-copied directories by whether
        /// they have children; copied directories come last because they may need the server tree.
        /// </summary>
        public bool IsContentModified(uint orgId, ChangedNode changedNode, Guid trId)
        {
            //Xlinked changed items are deleted if they are not checked out
            //(TreeOperation will generate a local change tree coherent with the server one)
            //they are always considered copied an if they are checked out
            //they will be updated, so they are not considered MODIFIED from the tree operation point of view
            //and will be added as Updated MODIF to the tree.
            //This has to be done in this way as the target of the xlink may be renamed or moved
            //so a change tree node will never match the server one unless we analyze them separately

            if (changedNode.Xlinked)
            {
                return changedNode.CheckedOut;
            }

            if (!changedNode.IsDirectory())
            {
                return IsFileContentModified(changedNode);
            }

            if (!changedNode.Copied)
            {
                // A non-copied directory counts as modified only if it has changed children.
                return changedNode.HasChildren;
            }

            // This scan needs no server tree, so it runs before the costlier comparison below.
            if (ContainsNotCopiedChangedInside(changedNode, mModifiedCopiedDirectories))
            {
                return true;
            }

            return IsCopiedDirectoryContentModified(orgId, changedNode, null, trId);
        }

        bool IsCopiedDirectoryContentModified(
            uint orgId,
            ChangedNode changedNode,
            TreeNode serverNode,
            Guid trId)
        {
            // Results are cached per ChangedNode, so each directory is compared against the server
            // at most once.
            bool isModified;
            if (mModifiedCopiedDirectories.TryGetValue(changedNode, out isModified))
                return isModified;

            if (serverNode == null)
            {
                // Only the top directory loads its server tree; recursive calls pass in the server
                // child that matches by name.
                serverNode = mTreeProvider.GetTreeForRevision(orgId, changedNode.RevInfo.Id, trId);
                CmAssert.AssertIsNotNull(serverNode);
            }

            // A different child count means something was added or removed, so no per-child check
            // is needed.
            if (changedNode.ChildrenCount != serverNode.ChildrenCount)
            {
                mModifiedCopiedDirectories.Add(changedNode, true);
                return true;
            }

            // Both sides are empty, so nothing differs.
            if (!changedNode.HasChildren)
            {
                mModifiedCopiedDirectories.Add(changedNode, false);
                return false;
            }

            //this is the recursive case to check the items
            isModified = false;
            foreach (ChangedNode chgChild in changedNode.Children)
            {
                if (IsModifiedChild(orgId, chgChild, serverNode, trId))
                {
                    isModified = true;
                    break;
                }
            }

            mModifiedCopiedDirectories.Add(changedNode, isModified);
            return isModified;
        }

        bool IsModifiedChild(uint orgId, ChangedNode chgChild, TreeNode serverParent, Guid trId)
        {
            //ChangedNode can not be compared if it was not copied as the status tree of the workspace
            //cannot contain items with the same id 
            //E.g: moved item is compared with a removed item with the same id)
            //*** RULE 1
            //This rule can not be moved to ServerTree.CompareTreeContent 
            //because views need to implement it their own way
            if (!chgChild.Copied)
                return true; //item need an update from the server

            // Children are matched by name, so a rename shows up as a missing server child.
            TreeNode serverChild = serverParent.GetChildByName(chgChild.Name);

            //if the id is different the item has been substitutes (or new one created with the same id)
            //client tree operation side will create a moved item and a new item
            //*** RULE 2
            //This rule can not be moved to ServerTree.CompareTreeContent 
            //because views need to implement it their own way
            if (serverChild == null)
                return true; //the item does not exist any more (it has been deleted or moved)

            //*** RULE 3

            //It will detect any id change NOT detected in RULE 1 (typically RULE 1 and RULE 2 do not 
            //detect renames over NEW items)
            if (IsModifiedItemId(chgChild, serverChild))
                return true; //the item has been modified since we got the tree from the server

            // This runs before the xlink branch, so xlinks are also checked for protection
            // changes.
            if (IsModifiedFsProtection(chgChild, serverChild))
                return true; //the item does not have the same protection (modified after the tree from the server was got)

            // Xlinks are compared by target and never by revision.
            if (chgChild.Xlinked)
                return IsModifiedCopiedXlink(chgChild, serverChild);

            if (IsModifiedRevision(chgChild, serverChild))
                return true; //the item has been checked in since the time we got the tree from the server

            if (!chgChild.IsDirectory())
                return IsFileContentModified(chgChild);

            return IsCopiedDirectoryContentModified(
                orgId, chgChild, serverChild, trId);
        }

        /// <summary>
        /// Marks a copied directory as modified as soon as it finds a non-copied descendant or a
        /// checked-out file whose hash changed, without asking the server.
        /// </summary>
        static bool ContainsNotCopiedChangedInside(
            ChangedNode chgNode,
            Dictionary<ChangedNode, bool> modifiedCopiedDirectories)
        {
            bool isModified;

            // Only a cached true ends the scan early; a cached false still leads to a scan of the
            // children.
            if (modifiedCopiedDirectories.TryGetValue(chgNode, out isModified) && isModified)
            {
                return true;
            }

            if (!chgNode.HasChildren)
                return false;

            foreach (ChangedNode chgChild in chgNode.Children)
            {
                if (!chgChild.Copied)
                {
                    modifiedCopiedDirectories.Add(chgNode, true);
                    return true;
                }

                if (!chgChild.IsDirectory())
                {
                    if (!IsFileContentModified(chgChild))
                        continue;

                    modifiedCopiedDirectories.Add(chgNode, true);
                    return true;
                }

                if (ContainsNotCopiedChangedInside(chgChild, modifiedCopiedDirectories))
                {
                    modifiedCopiedDirectories.Add(chgNode, true);
                    return true;
                }
            }

            return false;
        }

        static bool IsModifiedFsProtection(ChangedNode chgChild, TreeNode serverChild)
        {
            if (chgChild.CheckinData == null)
                return false;

            // -1 means no protection was recorded for this checkin, so it cannot differ.
            if (chgChild.CheckinData.ItemFSProtection == -1)
                return false;

            return chgChild.CheckinData.ItemFSProtection != serverChild.ItemFSProtection;
        }

        static bool IsModifiedItemId(ChangedNode chgChild, TreeNode serverChild)
        {
            return !serverChild.ItemId.Equals(chgChild.ItemId);
        }

        static bool IsModifiedRevision(ChangedNode chgChild, TreeNode serverChild)
        {
            return serverChild.RevInfo.Id != chgChild.RevInfo.Id;
        }

        static bool IsFileContentModified(ChangedNode chgNode)
        {
            // A file that is not checked out keeps the copied content.
            if (!chgNode.CheckedOut)
                return false;

            if (chgNode.CheckinData == null)
                return false; //not checked out in this checkin

            // The file counts as modified only when its new hash differs from the hash of the
            // revision it came from.
            return !chgNode.CheckinData.Hash.Equals(chgNode.RevInfo.Hash);
        }

        static bool IsModifiedCopiedXlink(ChangedNode chgNode, TreeNode treeNode)
        {
            // An xlink that is not checked out keeps the copied target.
            if (!chgNode.CheckedOut)
            {
                return false;
            }

            Xlink checkedoutXlink = XlinkTreeNode.GetXlink(treeNode);
            return !DiffTree.IsSameXlinkTarget(chgNode.Xlink, checkedoutXlink);
        }

        ITreeProvider mTreeProvider;
        Dictionary<ChangedNode, bool> mModifiedCopiedDirectories;
    }
}
