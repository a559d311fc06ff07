/*
 * Keeps in-memory result data keyed by item. Revisions and file-system protections are keyed by
 * numeric item id, while revisions, protections and xlinks for xlinked items are keyed by Guid.
 * Every member is an explicit IResultFinder implementation, so callers reach them only through
 * that interface. Update methods overwrite any earlier value for the same key, and the TryGet
 * methods return false with a default out value when nothing was stored. The five dictionaries are
 * independent: storing a revision for an id says nothing about its protection. The Guid-keyed
 * caches have no remove operation, so their entries last as long as the instance.
 */
using System;
using System.Collections.Generic;

using Codice.CM.Common.Tree;

namespace Codice.CM.Common.Checkin.Partial
{
    /// <summary>
    /// Provides the revision information for items that have been modified from the version loaded in the workspace
    /// to the version loaded after a merge for example.
    /// Given an item id it will return the target (merged) revision if it has been modified or else the original item
    /// revision.
    /// </summary>
    public class ResultFinder : IResultFinder
    {
        bool IResultFinder.ContainsRevisionForItem(long itemId)
        {
            return mItemRevisionsCache.ContainsKey(itemId);
        }

        bool IResultFinder.TryGetResultRevision(
            long itemId, out RevisionInfo rev)
        {
            return mItemRevisionsCache.TryGetValue(itemId, out rev);
        }

        void IResultFinder.UpdateResultRevision(
            long itemId, RevisionInfo rev)
        {
            // Indexer assignment adds or replaces, so repeated updates for one id keep only the
            // last revision.
            mItemRevisionsCache[itemId] = rev;
        }

        void IResultFinder.RemoveResultRevision(long itemId)
        {
            // Removing an id that was never stored does nothing.
            mItemRevisionsCache.Remove(itemId);
        }

        bool IResultFinder.ContainsFsProtectionForItem(long itemId)
        {
            return mItemFsProtectionsCache.ContainsKey(itemId);
        }

        bool IResultFinder.TryGetResultFsProtection(
            long itemId, out int fsProtection)
        {
            // A missing id yields false and an out value of 0, which must not be read as a stored
            // protection.
            return mItemFsProtectionsCache.TryGetValue(itemId, out fsProtection);
        }

        void IResultFinder.UpdateResultFsProtection(
            long itemId, int fsProtection)
        {
            mItemFsProtectionsCache[itemId] = fsProtection;
        }

        void IResultFinder.RemoveResultFsProtection(long itemId)
        {
            mItemFsProtectionsCache.Remove(itemId);
        }

        void IResultFinder.UpdateXlinkResultRevision(Guid itemId, RevisionInfo rev)
        {
            mXlinkRevsCache[itemId] = rev;
        }

        bool IResultFinder.TryGetXlinkResultRevision(
            Guid itemId, out RevisionInfo rev)
        {
            return mXlinkRevsCache.TryGetValue(itemId, out rev);
        }

        bool IResultFinder.TryGetResultXlink(
            Guid itemId, out Xlink xlink)
        {
            return mXlinksCache.TryGetValue(itemId, out xlink);
        }

        void IResultFinder.UpdateXlinkResult(
            Guid itemId, Xlink xlink)
        {
            mXlinksCache[itemId] = xlink;
        }

        bool IResultFinder.TryGetXlinkResultFsProtection(
            Guid itemId, out int fsProtection)
        {
            return mXlinkFsProtectionsCache.TryGetValue(itemId, out fsProtection);
        }

        void IResultFinder.UpdateXlinkResultFsProtection(
            Guid itemId, int fsProtection)
        {
            mXlinkFsProtectionsCache[itemId] = fsProtection;
        }

        /// <summary>
        /// Every cache starts empty and is filled only through the Update methods.
        /// </summary>
        private Dictionary<long, RevisionInfo> mItemRevisionsCache =
            new Dictionary<long, RevisionInfo>();

        private Dictionary<long, int> mItemFsProtectionsCache =
            new Dictionary<long, int>();

        private Dictionary<Guid, RevisionInfo> mXlinkRevsCache =
            new Dictionary<Guid, RevisionInfo>();

        private Dictionary<Guid, int> mXlinkFsProtectionsCache =
            new Dictionary<Guid, int>();

        private Dictionary<Guid, Xlink> mXlinksCache =
            new Dictionary<Guid, Xlink>();
    }
}
