/*
 * Derives a valid branch short name and parent branch for a Git reference name. It treats '-' as
 * the hierarchy separator and matches growing prefixes against mapped references and existing
 * branches.
 */
using System.Collections.Generic;

using Codice.CM.Common;

namespace Codice.Client.BaseCommands.Sync
{
    public class GitPlasticBranchNameResolver
    {
        public interface IBranchFinder
        {
            BranchInfo GetBranchInfo(string brFullName);
        }

        /// <summary>
        /// ParentBranch is null for a top-level branch, which gives a ParentBranchId of -1 and a
        /// full name of "/" plus the short name.
        /// </summary>
        public class NameInfo
        {
            public string ShortName;
            public BranchInfo ParentBranch;

            public long ParentBranchId
            {
                get
                {
                    if (ParentBranch != null)
                        return ParentBranch.Id;

                    return -1;
                }
            }

            public string GetFullName()
            {
                return GetFullBranchName(ParentBranch, ShortName);
            }
        }

        public static NameInfo GetValidBranchName(
            string refName,
            Dictionary<string, BranchInfo> referenceBranchMap,
            IBranchFinder brFinder)
        {
            NameInfo result = new NameInfo();

            BranchInfo brInfo;
            // An already mapped reference reuses its branch's own name: the last path segment
            // becomes the short name, and the parent is looked up by the rest unless the branch
            // has no parent.
            if (referenceBranchMap.TryGetValue(refName, out brInfo))
            {
                if (brInfo.ParentBranch == -1)
                {
                    result.ShortName = GetShortBranchName(brInfo.Name);
                    return result;
                }

                result.ShortName = GetShortBranchName(brInfo.Name);
                result.ParentBranch = brFinder.GetBranchInfo(
                    GetParentBranchName(brInfo.Name));

                return result;
            }

            string[] partialBranchNames = refName.Split(BRANCH_HIERACHY_SEPARATOR);

            // A name without '-' becomes a top-level branch with the escaped name.
            if (partialBranchNames.Length == 1)
            {
                result.ShortName = EscapeCharacters(refName);
                return result;
            }

            string currentAccumulatorName = null;
            string notMappedAccumulatorName = null;

            // Walks every level except the last. Example with "main" mapped to /main and the
            // reference "main-feature-x": "main" matches, so /main becomes the parent.
            // "main-feature" is not mapped, so "feature" stays pending and /main/feature is
            // probed. If that branch is absent, the last level gives "feature-x" and the full name
            // "/main/feature-x"; if it exists, the result is "x" under /main/feature.
            for (int i = 0; i < partialBranchNames.Length - 1; i++)
            {
                string currentRefName = partialBranchNames[i];

                currentAccumulatorName = ConcatRefNameLevel(
                    currentAccumulatorName, currentRefName);

                // Only a leading empty level, from a reference that starts with '-', gives an
                // empty accumulator; it is kept pending without any lookup.
                if (currentAccumulatorName == string.Empty)
                {
                    notMappedAccumulatorName = ConcatRefNameLevel(
                        notMappedAccumulatorName, currentRefName);

                    continue;
                }

                if (referenceBranchMap.TryGetValue(currentAccumulatorName, out brInfo))
                {
                    // A mapped prefix becomes the parent and clears the pending levels.
                    result.ParentBranch = brInfo;
                    notMappedAccumulatorName = null;
                    continue;
                }

                notMappedAccumulatorName = ConcatRefNameLevel(
                    notMappedAccumulatorName, currentRefName);

                brInfo = brFinder.GetBranchInfo(
                    GetFullBranchName(
                        result.ParentBranch,
                        EscapeCharacters(notMappedAccumulatorName)));

                if (brInfo != null)
                {
                    result.ParentBranch = brInfo;
                    notMappedAccumulatorName = null;
                }
            }

            notMappedAccumulatorName = ConcatRefNameLevel(
                notMappedAccumulatorName,
                partialBranchNames[partialBranchNames.Length - 1]);

            result.ShortName = EscapeCharacters(notMappedAccumulatorName);

            return result;
        }

        static string GetShortBranchName(string fullName)
        {
            int separatorPos = fullName.LastIndexOf('/');
            return fullName.Substring(separatorPos + 1);
        }

        /// <summary>
        /// For example, "/main/feature" gives "/main", and GetShortBranchName gives "feature".
        /// </summary>
        static string GetParentBranchName(string fullName)
        {
            int separatorPos = fullName.LastIndexOf('/');
            return fullName.Substring(0, separatorPos);
        }

        static string GetFullBranchName(
            BranchInfo parentBranch, string shortName)
        {
            if (parentBranch == null)
                return "/" + shortName;

            return parentBranch.Name + "/" + shortName;
        }

        static string ConcatRefNameLevel(string refName, string level)
        {
            if (refName == null)
                return level;

            return refName + "-" + level;
        }

        static string EscapeCharacters(string name)
        {
            return name.Replace('@', '-').
                   Replace('#', '-').
                   Replace('\'', '-');
        }

        const char BRANCH_HIERACHY_SEPARATOR = '-';
    }
}
