/*
 * Merge records between two revisions, plus helpers that treat MergeChangeType as a bit set.
 * ContainsAny tests for overlapping bits, and GetMergeChangeTypes uses it to split a combined
 * value into its single flags.
 */
namespace Codice.CM.Common
{
	using System;
    using System.Collections.Generic;

	[Serializable]
	public class RevisionMerge
	{	
		public long SrcRevId;
		public long DstRevId;		
		public MergeChangeType Type;

		public MergeLinkRealizationInfo Link;
	}

	public class MergeChangeTypesOperator {

        public static bool ContainsAny(MergeChangeType types,MergeChangeType matchTo)
        {
            // True when any bit of matchTo is also set in types, not only when all of them are;
            // both are compared as short values.
            return (((short)types & (short)matchTo) != 0);
        }

        public static List<MergeChangeType> GetMergeChangeTypes(MergeChangeType mergeChangeType)
        {
            // The flags come back in this fixed order (Copied, Replaced, Merged, Moved, Deleted,
            // Added), whatever order they were combined in, and no other values are listed.
            List<MergeChangeType> ret = new List<MergeChangeType>();
            if (MergeChangeTypesOperator.ContainsAny(mergeChangeType,MergeChangeType.Copied))
                ret.Add(MergeChangeType.Copied);
            if (MergeChangeTypesOperator.ContainsAny(mergeChangeType,MergeChangeType.Replaced))
                ret.Add(MergeChangeType.Replaced);
            if (MergeChangeTypesOperator.ContainsAny(mergeChangeType,MergeChangeType.Merged))
                ret.Add(MergeChangeType.Merged);
            if (MergeChangeTypesOperator.ContainsAny(mergeChangeType,MergeChangeType.Moved))
                ret.Add(MergeChangeType.Moved);
            if (MergeChangeTypesOperator.ContainsAny(mergeChangeType,MergeChangeType.Deleted))
                ret.Add(MergeChangeType.Deleted);
            if (MergeChangeTypesOperator.ContainsAny(mergeChangeType,MergeChangeType.Added))
                ret.Add(MergeChangeType.Added);
            return ret;
		}

	}
}
