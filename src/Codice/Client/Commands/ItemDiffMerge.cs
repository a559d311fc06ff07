/*
 * Summarizes the merge data of one item. The constructor folds the change type of each
 * RevisionMerge into an ItemMergeType bit set, and the Is* properties test single bits of it.
 * SetModifiedOnBranch adds a bit later on, while SetCopiedRevision stores a revision apart from
 * the bits. The list is kept by reference, so later edits to it show through Merges but never
 * update the bits.
 */
using System.Collections.Generic;

using Codice.CM.Common;
using System;

namespace Codice.Client.Commands
{
    public class ItemDiffMerge
    {
        public List<RevisionMerge> Merges { get { return mRevisionMerges; } }
        public RevisionInfo CopiedRevision { get { return mCopiedRevision; } }
        public bool IsCopied { get { return IsOfType(ItemMergeType.Copied); } }
        public bool IsReplaced { get { return IsOfType(ItemMergeType.Replaced); } }
        public bool IsMerged { get { return IsOfType(ItemMergeType.Merged); } }
        public bool IsModifiedOnBranch { get { return IsOfType(ItemMergeType.ModifiedOnBranch); } }

        public ItemDiffMerge(List<RevisionMerge> revisionMerges)
        {
            mRevisionMerges = revisionMerges;
            // A null list throws in the foreach inside GetRevisionMergeTypes.
            mType = GetRevisionMergeTypes(revisionMerges);
        }

        public void SetModifiedOnBranch()
        {
            mType |= ItemMergeType.ModifiedOnBranch;
        }

        public void SetCopiedRevision(RevisionInfo revInfo)
        {
            mCopiedRevision = revInfo;
        }

        /// <summary>
        /// Requires every bit of type to be set; with single-bit arguments, as all the properties
        /// pass, this is a plain bit test.
        /// </summary>
        bool IsOfType(ItemMergeType type)
        {
            return (mType & type) == type;
        }

        /// <summary>
        /// Merge types other than Copied, Replaced and Merged add no bit, and repeats just set the
        /// same bit again. Example: one Copied entry and one Merged entry give 8 | 2 = 10, so
        /// IsCopied and IsMerged are true and IsReplaced is false.
        /// </summary>
        ItemMergeType GetRevisionMergeTypes(List<RevisionMerge> revisionMerges)
        {
            ItemMergeType result = ItemMergeType.None;

            foreach (RevisionMerge revMerge in revisionMerges)
            {
                switch (revMerge.Type)
                {
                    case MergeChangeType.Copied:
                        result |= ItemMergeType.Copied;
                        break;

                    case MergeChangeType.Replaced:
                        result |= ItemMergeType.Replaced;
                        break;

                    case MergeChangeType.Merged:
                        result |= ItemMergeType.Merged;
                        break;
                }
            }

            return result;
        }

        ItemMergeType mType;
        List<RevisionMerge> mRevisionMerges;
        RevisionInfo mCopiedRevision;

        public enum ItemMergeType
        {
            None = 0,
            ModifiedOnBranch = 1,
            Merged = 2,
            Replaced = 4,
            Copied = 8
        }
    }
}
