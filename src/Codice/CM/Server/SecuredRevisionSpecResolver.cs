/*
 * Resolves a revision spec to a RevisionTree in a given changeset, checking path read permission
 * for the user. A spec names either an item id (itemId != -1) or a path, and a path may carry an
 * ignore-case marker that is stripped before use. A changeset comes from the spec's own number,
 * else from a named branch or label through the BranchHandler and MarkerHandler services, with -1
 * meaning none was found.
 */
using System;

using Codice.CM.Common;
using Codice.CM.Common.Tree;
using Codice.CM.Data;
using Codice.CM.Interfaces;

namespace Codice.CM.Server
{
	// Resolves a revision specification for a user taking into account permissions

	public static class SecuredRevisionSpecResolver
	{
		public static RevisionTree Resolve(
			uint orgId, RepId repId, RevSpec spec, ChangesetInfo cset, Guid trId, SEID user, string clientMachine)
		{
			if (IsItemIdSpec(spec))
			{
				return GetRevisionTreeFromItemId(orgId, repId, cset, spec.itemId, trId, user, clientMachine);
			}

			return GetRevisionTreeFromPath(orgId, repId, cset, spec.cmPath, trId, user, clientMachine);
		}

		internal static ChangesetInfo GetChangesetFromRevSpec(
			uint orgId, RepId repId, RevSpec spec, Guid trId, SEID user, string clientMachine)
		{
			// A -1 from the number lookup is passed to FindChangesetByNumber unchanged.
			long changesetId = GetChangesetNumberFromRevSpec(orgId, repId, spec, trId, user, clientMachine);

 			return DataQueryFactory.Get().FindChangesetByNumber(orgId, repId, changesetId, trId);
		}

		static long GetChangesetNumberFromRevSpec(
			uint orgId, RepId repId, RevSpec spec, Guid trId, SEID user, string clientMachine)
		{
			// Order of precedence is explicit changeset number, then branch name, then label name,
			// so a spec with a branch name never consults its label.
			if (spec.changesetNumber != -1)
				return spec.changesetNumber;

			if (!string.IsNullOrEmpty(spec.brName))
			{
				IServerBranchHandler branchHandler = ServiceGarage.Get().FindService<IServerBranchHandler>("BranchHandler");
				BranchInfo binfo = branchHandler.GetBranchInfoByName(orgId, repId, spec.brName, trId, user, clientMachine);

				if (binfo != null)
					return binfo.Changeset;

				return -1;
			}

			if (!string.IsNullOrEmpty(spec.lbName))
			{
				IServerMarkerHandler marketHandler = ServiceGarage.Get().FindService<IServerMarkerHandler>("MarkerHandler");
				MarkerInfo lbInfo = marketHandler.GetMarkerInfoByName(orgId, repId, spec.lbName, trId, user, clientMachine);

				if (lbInfo != null)
					return lbInfo.Changeset;

				return -1;
			}

			return -1;
		}

		internal static bool IsValidSpec(RevSpec spec)
		{
			// A spec is usable when it has an item id or a non-empty path; changeset fields play
			// no part in this test.
			return IsItemIdSpec(spec) || !string.IsNullOrEmpty(spec.cmPath);
		}

		internal static bool IsItemIdSpec(RevSpec spec)
		{
			return spec.itemId != -1;
		}

		static RevisionTree GetRevisionTreeFromPath(
			uint orgId, RepId repId, ChangesetInfo csetInfo, string path, Guid trId, SEID user, string clientMachine)
		{
			bool bIgnoreCase = IgnoreCaseRevSpecPath.IsIgnoreCasePath(path);

			if (bIgnoreCase)
				path = IgnoreCaseRevSpecPath.CleanIgnoreCasePath(path);

			// A BranchId of -1 takes the branch of the parent changeset. Example: BranchId -1 with
			// ParentId 10 is checked against changeset 10's branch.
			long branchId = csetInfo.BranchId == -1 ?
				DataQueryFactory.Get().GetBranchIdByChangesetId(orgId, repId, csetInfo.ParentId) :
				csetInfo.BranchId;

			// Permission is checked before the tree is read, using the ignore-case flag and the
			// cleaned path.
			SecurityManager.SecurityFactory.GetCheckPermission(orgId).CheckPathReadPermission(
				orgId, repId, branchId, bIgnoreCase, path, csetInfo.Owner, user, clientMachine);

			RevisionTree rt = new RevisionTree();
			rt.Tree = DataQueryFactory.Get().GetChangesetTree(
				orgId, repId, csetInfo.ChangesetId, bIgnoreCase, path, trId);

			rt.Path = path;

			if (rt.Tree == null)
				return null;

			return rt;
		}

		static RevisionTree GetRevisionTreeFromItemId(
			uint orgId, RepId repId, ChangesetInfo csetInfo, long itemId, Guid trId, SEID user, string clientMachine)
		{
			// By item id the whole tree is read from the root and searched case-sensitively.
			// Permission is then checked on the path where the item was found.
			TreeNode tree = DataQueryFactory.Get().GetChangesetTree(orgId, repId, csetInfo.ChangesetId, false, "/", trId);

			RevisionTree rev = RevisionTreeFinder.Find(tree, itemId);

			if (rev == null)
				return null;

			long branchId = csetInfo.BranchId == -1 ?
				DataQueryFactory.Get().GetBranchIdByChangesetId(orgId, repId, csetInfo.ParentId) :
				csetInfo.BranchId;

			SecurityManager.SecurityFactory.GetCheckPermission(orgId).CheckPathReadPermission(
				orgId, repId, branchId, false, rev.Path, csetInfo.Owner, user, clientMachine);

			return rev;
		}
	}
}
