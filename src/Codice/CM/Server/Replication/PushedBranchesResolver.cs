/*
 * Resolves a branch GUID to its BranchInfo with a full path name. It checks the in-memory list of
 * pushed branches first and falls back to the database query layer for anything not in that list.
 * ResolveBranchInfo maps the GUID to an id, loads the branch, then rebuilds its name by walking
 * parent ids upward. Every lookup prefers the pushed list, so branches that only exist in that
 * list can still be resolved. The value -1 marks an unknown id and also a branch with no parent.
 */
using System;
using System.Collections.Generic;

using Codice.CM.Common;
using Codice.CM.Data;

namespace Codice.CM.Server.Replication
{
    internal static class PushedBranchesResolver
    {
        internal static BranchInfo ResolveBranchInfo(
            uint orgId,
            RepId repId,
            Guid brGuid,
            List<BranchInfo> pushedBranches,
            Guid trId)
        {
            long brId = ResolveBranchIdFromGuid(
                orgId, repId, brGuid, pushedBranches);

            if (brId == -1)
                return null;

            BranchInfo brInfo = GetBranchInfo(orgId, repId, brId,
                pushedBranches, trId);

            if (brInfo == null)
                return null;

            // Name is overwritten on the returned object, which may be the element held in
            // pushedBranches, so that list entry changes too.
            brInfo.Name = GetBranchName(orgId, repId,
                brInfo.Name, brInfo.ParentBranchId, pushedBranches, trId);

            return brInfo;
        }

        static BranchInfo GetBranchInfo(
            uint orgId, RepId repId, long brId,
            List<BranchInfo> pushedBranches, Guid trId)
        {
            BranchInfo result = GetBranchInfoFromPushedBranches(
                brId, pushedBranches);

            if (result != null)
                return result;

            return DataQueryFactory.Get().GetBranchInfo(
                orgId, repId, brId, trId);
        }

        static BranchInfo GetBranchInfoFromPushedBranches(
            long brId, List<BranchInfo> pushedBranches)
        {
            foreach (BranchInfo currentBranch in pushedBranches)
            {
                // If the list holds duplicate ids, the first match wins.
                if (currentBranch.Id == brId)
                    return currentBranch;
            }

            return null;
        }

        static string GetBranchName(
            uint orgId, RepId repId,
            string name, long parentId,
            List<BranchInfo> pushedBranches, Guid trId)
        {
            // Example: a branch "task" whose parent "main" has parent -1 yields "/main/task".
            if (parentId == -1)
                return "/" + name;

            BranchInfo parentBranch = GetBranchInfo(orgId, repId,
                parentId, pushedBranches, trId);

            // When a parent can't be found the walk stops here, so the resulting path has no
            // leading slash.
            if (parentBranch == null)
                return name;

            return GetBranchName(orgId, repId,
                parentBranch.Name, parentBranch.ParentBranchId,
                pushedBranches, trId) + "/" + name;
        }

        static long ResolveBranchIdFromGuid(
            uint orgId, RepId repId, Guid brGuid,
            List<BranchInfo> pushedBranches)
        {
            long result = GetBranchIdFromPushedBranches(
                brGuid, pushedBranches);

            // Whatever the query returns is passed back unchanged, and ResolveBranchInfo treats -1
            // as not found.
            if (result == -1)
            {
                result = DataQueryFactory.Get().GetObjectIdFromGuid(
                    orgId, repId, brGuid, ObjectType.Branch);
            }

            return result;
        }

        static long GetBranchIdFromPushedBranches(
            Guid brGuid, List<BranchInfo> pushedBranches)
        {
            foreach (BranchInfo currentBranch in pushedBranches)
            {
                if (currentBranch.GUID == brGuid)
                    return currentBranch.Id;
            }

            return -1;
        }
    }
}
