/*
 * Recognizes and parses guid-list predicates. An "=" Guid predicate whose value begins with "list"
 * in any case names several guids separated by commas, and Build turns them into a set filter.
 */
using System;
using System.Collections.Generic;

using Codice.CM.Common;

using DatalayerFs.Serializers;

namespace DatalayerFs.FindConditions
{
    internal static class FindByBranchGuidList
    {
        internal static bool IsGuidListCondition(Predicate guidCondition)
        {
            if (guidCondition.FieldType != EnumQueryAttributeType.Guid)
                return false;

            if (guidCondition.Operator != "=")
                return false;

            string val = guidCondition.Object1.QueryValue as string;
            return val != null && val.StartsWith(LIST_GUIDS_CONDITION_PREFIX,
                StringComparison.InvariantCultureIgnoreCase);
        }

        internal static IFindCondition<BranchRow> Build(Predicate guidCondition)
        {
            HashSet<Guid> guids = GetGuids(guidCondition);
            return new FindByBranchGuids(guids);
        }

        static HashSet<Guid> GetGuids(Predicate listGuidsCondition)
        {
            // Reads SolvedValue, while IsGuidListCondition tested QueryValue; a null or empty
            // value returns null.
            string val = listGuidsCondition.Object1.SolvedValue as string;
            if (string.IsNullOrEmpty(val))
                return null;

            // Example: "list" followed by two comma-separated guids yields two strings once the
            // four-character prefix is removed. Each string must parse as a Guid, because the Guid
            // constructor throws on bad text, and repeated guids collapse in the set.
            val = val.Substring(LIST_GUIDS_CONDITION_PREFIX.Length);
            string[] guids = val.Split(',');

            HashSet<Guid> retGuids = new HashSet<Guid>();
            foreach (string guid in guids)
            {
                retGuids.Add(new Guid(guid));
            }

            return retGuids;
        }

        const string LIST_GUIDS_CONDITION_PREFIX = "list";
    }
}
