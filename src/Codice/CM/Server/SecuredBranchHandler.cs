/*
 * Wraps another branch handler with security checks on branch operations. Each public method first
 * calls CheckAllowedOperationOnRepository to reject project repositories, then checks the caller's
 * permissions through SecurityManager, then forwards to the next IServerBranchHandler that Chain
 * stored. Methods that change data check before they forward. Read methods forward first and then
 * check the permission on what came back, either throwing on denial or, for listings and existence
 * tests, quietly dropping the entry. Chain must run before any other call, because while mChained
 * is null most methods return a neutral value (null, false, -1, true or nothing) without checking
 * anything.
 */
using System;
using System.Collections.Generic;

using Codice.CM.Common;
using Codice.CM.Data;

namespace Codice.CM.Server
{
    public class SecuredBranchHandler : IChain, Interfaces.IServerBranchHandler, ICmService
    {
        public SecuredBranchHandler()
        {
        }

        /// <summary>
        /// Keeps only the first handler offered under the name "IServerBranchHandler"; later calls
        /// and other interface names are ignored. The cast throws InvalidCastException if dst does
        /// not implement the interface.
        /// </summary>
        public void Chain(
            object dst,
            String interfaceName )
        {
            if ( interfaceName == "IServerBranchHandler" &&
                mChained == null )
            {
                mChained = (Interfaces.IServerBranchHandler)dst;
            }
        }

        /// <summary>
        /// The checks run before the null test on mChained, so with no chained handler an
        /// unauthorized caller still gets the security exception, while an authorized caller gets
        /// null.
        /// </summary>
        public BranchInfo CreateBranch(
             uint orgId,
             BranchInfo info,
             SEID author,
             Guid trId,
             SEID user,
             string clientMachine )
        {
            CheckAllowedOperationOnRepository.AbortOperationIfProjectRepository(orgId, info.RepId);

            // Whether the parent is -1 decides which permission is needed: mkchildbranch on the
            // parent branch or mktoplevelbranch on the repository. This permission is needed even
            // when the caller branches for someone else.
            CheckCreateBranchPermissions( orgId, info, trId, user, clientMachine );

            if (author != null && author != user)
            {
                //only who has chgowner permission will be able to branch for others
                CheckRepositoryPermission(
                    orgId, info.RepId, Permissions.chgowner, user, clientMachine, true);
            }

            if ( mChained == null )
                return null;

            return mChained.CreateBranch( orgId, info, author, trId, user, clientMachine );
        }

        /// <summary>
        /// Needs the same permissions as the other overload, but here the null test on mChained
        /// comes first, so when nothing is chained it returns null without checking anything.
        /// </summary>
        public BranchInfo CreateBranch(
            uint orgId,
            BranchInfo info,
            ulong utcTimeTicks,
            SEID author,
            Guid trId,
            SEID user,
            string clientMachine )
        {
            if ( mChained == null )
                return null;

            CheckAllowedOperationOnRepository.AbortOperationIfProjectRepository(orgId, info.RepId);

            CheckCreateBranchPermissions( orgId, info, trId, user, clientMachine );

            if (author != null && author != user)
            {
                //only who has chgowner permission will be able to branch for others
                CheckRepositoryPermission(
                    orgId, info.RepId, Permissions.chgowner, user, clientMachine, true);
            }

            return mChained.CreateBranch(
                orgId, info, utcTimeTicks, author, trId, user, clientMachine );
        }

        /// <summary>
        /// Looks the branch up by name and parent directly through DataQueryFactory rather than the
        /// chained handler, which only decides whether the method runs at all. It returns true only
        /// if the branch exists and the caller has view permission; a branch the caller cannot view
        /// is reported as missing rather than raising an exception.
        /// </summary>
        public bool CheckBranchExists(
            uint orgId,
            BranchInfo info,
            Guid trId,
            SEID user,
            string clientMachine )
        {
            if ( mChained == null )
                return false;

            CheckAllowedOperationOnRepository.AbortOperationIfProjectRepository(orgId, info.RepId);

            BranchInfo dbInfo = DataQueryFactory.Get().GetBranchByNameAndParent(
                orgId, info.RepId, info.Name, info.ParentBranch);

            if (dbInfo == null)
                return false;

            return CheckPermission(
                orgId,
                info.RepId,
                dbInfo.Id,
                dbInfo.Owner,
                dbInfo.FIdAcl,
                Permissions.view,
                user,
                clientMachine,
                false); //not raise exception on security break
        }

        /// <summary>
        /// All checks finish before the call is forwarded, so a failed check throws before the
        /// chained handler sees the delete.
        /// </summary>
        public void DeleteBranch(
            uint orgId,
            RepId repId,
            long branchId,
            DeleteBranchOptions options,
            Guid trId,
            SEID user,
            string clientMachine )
        {
            if ( mChained == null )
                return;

            CheckAllowedOperationOnRepository.AbortOperationIfProjectRepository(orgId, repId);

            // Deleting together with the changesets needs rmchangeset on the branch in addition to
            // the rm check below, which every delete needs.
            if (options.HasFlag(DeleteBranchOptions.IncludeChangesets))
            {
                CheckBranchPermission(
                    orgId,
                    repId,
                    branchId,
                    Permissions.rmchangeset,
                    trId,
                    user,
                    clientMachine);
            }

            CheckBranchPermission(
                orgId, repId, branchId, Permissions.rm, trId, user, clientMachine);

            mChained.DeleteBranch(
                orgId, repId, branchId, options, trId, user, clientMachine);
        }

        /// <summary>
        /// Promotion needs change and rm on the branch itself, plus change on its parent branch. It
        /// returns -1 when nothing is chained.
        /// </summary>
        public long PromoteBranch(
            uint orgId,
            RepId repId,
            long branchId,
            Guid trId,
            SEID user,
            string clientMachine )
        {
            if ( mChained == null )
                return -1;

            CheckAllowedOperationOnRepository.AbortOperationIfProjectRepository(orgId, repId);

            CheckBranchPermission(
                orgId, repId, branchId, Permissions.change, trId, user, clientMachine);

            CheckBranchPermission(
                orgId, repId, branchId, Permissions.rm, trId, user, clientMachine);

            // The parent comes from the stored branch info, loaded only after both checks on the
            // branch itself have passed. If the branch is missing, it throws BR_NOT_FOUND with the
            // branch id.
            BranchInfo brInfo = DataQueryFactory.Get().GetBranchInfo(
                orgId, repId, branchId, trId);
            if (brInfo == null)
                throw new CmException("BR_NOT_FOUND", branchId);

            CheckBranchPermission(
                orgId, repId, brInfo.ParentBranch, Permissions.change, trId, user, clientMachine);

            return mChained.PromoteBranch(orgId, repId, branchId, trId, user, clientMachine);
        }

        /// <summary>
        /// Unlike most methods here, the repository and rename checks run even when nothing is
        /// chained; the rename is then just skipped.
        /// </summary>
        public void RenameBranch(
            uint orgId,
            RepId repId,
            long branchId,
            string newName,
            Guid trId,
            SEID user,
            string clientMachine )
        {
            CheckAllowedOperationOnRepository.AbortOperationIfProjectRepository(orgId, repId);

            CheckBranchPermission(
                orgId, repId, branchId, Permissions.rename, trId, user, clientMachine);

            if ( mChained != null )
                mChained.RenameBranch(
                    orgId, repId, branchId, newName, trId, user, clientMachine );
        }

        /// <summary>
        /// Read methods forward first because the owner and ACL id needed for the check come from
        /// the returned info. A missing branch returns null with no permission check; a denied read
        /// throws through ThrowSecurityAclException.
        /// </summary>
        public BranchInfo GetBranchInfo(
            uint orgId,
            RepId repId,
            Guid brGuid,
            Guid trId,
            SEID user,
            string clientMachine)
        {
            if ( mChained == null )
                return null;

            CheckAllowedOperationOnRepository.AbortOperationIfProjectRepository(
                orgId, repId);

            BranchInfo dbInfo =
                mChained.GetBranchInfo(orgId, repId, brGuid, trId, user, clientMachine);
            if (dbInfo == null)
                return null;

            CheckPermission(
                orgId, repId, dbInfo.Id, dbInfo.Owner, dbInfo.FIdAcl,
                Permissions.read, user, clientMachine, true);

            return dbInfo;
        }

        /// <summary>
        /// Same flow as the Guid overload: fetch from the chained handler, return null if nothing
        /// is found, otherwise require read permission on the result.
        /// </summary>
        public BranchInfo GetBranchInfo(
            uint orgId,
            RepId repId,
            long branchId,
            Guid trId,
            SEID user,
            string clientMachine)
        {
            if ( mChained == null )
                return null;

            CheckAllowedOperationOnRepository.AbortOperationIfProjectRepository(
                orgId, repId );

            BranchInfo dbInfo =
                mChained.GetBranchInfo(orgId, repId, branchId, trId, user, clientMachine);
            if (dbInfo == null)
                return null;

            CheckPermission(
                orgId, repId, dbInfo.Id, dbInfo.Owner, dbInfo.FIdAcl,
                Permissions.read, user, clientMachine, true);

            return dbInfo;
        }

        /// <summary>
        /// All or nothing: a single denied entry throws, so the caller never gets a partly filtered
        /// list. Null entries are skipped without a check and stay in the returned list.
        /// </summary>
        public List<BranchInfo> GetBranchInfos(
            uint orgId,
            RepId repId,
            List<long> branchIds,
            Guid trId,
            SEID user,
            string clientMachine)
        {
            if (mChained == null)
                return null;

            CheckAllowedOperationOnRepository.AbortOperationIfProjectRepository(
                orgId, repId);

            List<BranchInfo> dbInfos =
                mChained.GetBranchInfos(orgId, repId, branchIds, trId, user, clientMachine);
            if (dbInfos == null)
                return null;

            // Every entry is checked in list order, and the first denied entry stops the loop with
            // an exception.
            foreach (BranchInfo brInfo in dbInfos)
            {
                if (brInfo == null)
                    continue;

                CheckPermission(
                    orgId, repId, brInfo.Id, brInfo.Owner, brInfo.FIdAcl,
                    Permissions.read, user, clientMachine, true);
            }

            return dbInfos;
        }

        public BranchInfo GetBranchInfoByName(
            uint orgId,
            RepId repId,
            string branchName,
            Guid trId,
            SEID user,
            string clientMachine)
        {
            if ( mChained == null )
                return null;

            CheckAllowedOperationOnRepository.AbortOperationIfProjectRepository(
                orgId, repId );

            BranchInfo dbInfo =
                mChained.GetBranchInfoByName(orgId, repId, branchName, trId, user, clientMachine);
            if (dbInfo == null)
                return null;

            CheckPermission(
                orgId, repId, dbInfo.Id, dbInfo.Owner, dbInfo.FIdAcl,
                Permissions.read, user, clientMachine, true);

            return dbInfo;
        }

        /// <summary>
        /// Filters instead of throwing: a denied entry is overwritten with null in the same array,
        /// so its length and positions stay the same. Example: with three branches where only the
        /// second is denied, the result is [b0, null, b2], and callers must skip the nulls.
        /// </summary>
        public BranchInfo[] GetBranchList(
            uint orgId,
            RepId repId,
            Guid trId,
            SEID user,
            string clientMachine)
        {
            if ( mChained == null )
                return null;

            CheckAllowedOperationOnRepository.AbortOperationIfProjectRepository(
                orgId, repId );

            BranchInfo[] dbInfo =
                mChained.GetBranchList(orgId, repId, trId, user, clientMachine);

            if (dbInfo != null)
            {
                for (int i = 0; i < dbInfo.Length; i++)
                {
                    BranchInfo info = dbInfo[i];
                    if (!CheckPermission(
                        orgId, repId, info.Id, info.Owner, info.FIdAcl,
                        Permissions.read, user, clientMachine, false)) //not raise exception on security break
                        dbInfo[i] = null;
                }
            }

            return dbInfo;
        }

        /// <summary>
        /// The main branch gets the same read check as any other branch; a null result from the
        /// chained handler is passed back unchecked.
        /// </summary>
        public BranchInfo GetMainBranch(
            uint orgId,
            RepId repId,
            Guid trId,
            SEID user,
            string clientMachine)
        {
            if ( mChained == null )
                return null;

            CheckAllowedOperationOnRepository.AbortOperationIfProjectRepository(
                orgId, repId );

            BranchInfo dbInfo =
                mChained.GetMainBranch(orgId, repId, trId, user, clientMachine);
            if (dbInfo == null)
                return null;

            CheckPermission(
                orgId, repId, dbInfo.Id, dbInfo.Owner, dbInfo.FIdAcl,
                Permissions.read, user, clientMachine, true);

            return dbInfo;
        }

        /// <summary>
        /// Only change permission on the branch is checked; the changesetId is passed on as given.
        /// </summary>
        public void UpdateBranchHead(
            uint orgId,
            RepId repId,
            long branchId,
            long changesetId,
            Guid trId,
            SEID user,
            string clientMachine)
        {
            if ( mChained == null )
                return;

            CheckAllowedOperationOnRepository.AbortOperationIfProjectRepository(
                orgId, repId );

            CheckBranchPermission(
                orgId, repId, branchId, Permissions.change, trId, user, clientMachine);

            mChained.UpdateBranchHead(
                orgId, repId, branchId, changesetId, trId, user, clientMachine);
        }

        /// <summary>
        /// Returns true when nothing is chained. Otherwise read permission on the branch is
        /// required before asking the chained handler.
        /// </summary>
        public bool IsBranchEmpty(
            uint orgId,
            RepId repId,
            long branchId,
            Guid trId,
            SEID user,
            string clientMachine)
        {
            if ( mChained == null )
                return true;

            CheckAllowedOperationOnRepository.AbortOperationIfProjectRepository(
                orgId, repId);

            CheckBranchPermission(
                orgId, repId, branchId, Permissions.read, trId, user, clientMachine);

            return mChained.IsBranchEmpty(
                orgId, repId, branchId, trId, user, clientMachine);
        }

        /// <summary>
        /// Every id is checked before anything is forwarded, so one denied id throws and this call
        /// hides none of the branches. An empty list skips the loop and is forwarded as is.
        /// </summary>
        public void HideBranches(
            uint orgId,
            RepId repId,
            List<long> branchIds,
            Guid trId,
            SEID user,
            string clientMachine )
        {
            if ( mChained == null )
                return;

            CheckAllowedOperationOnRepository.AbortOperationIfProjectRepository(orgId, repId);

            foreach ( long branchId in branchIds )
            {
                CheckBranchPermission(
                    orgId, repId, branchId, Permissions.change, trId, user, clientMachine);
            }

            mChained.HideBranches( orgId, repId, branchIds, trId, user, clientMachine );
        }

        /// <summary>
        /// Mirrors HideBranches: change permission is needed on every id before the whole list is
        /// forwarded.
        /// </summary>
        public void UnhideBranches(
            uint orgId,
            RepId repId,
            List<long> branchIds,
            Guid trId,
            SEID user,
            string clientMachine )
        {
            if ( mChained == null )
                return;

            CheckAllowedOperationOnRepository.AbortOperationIfProjectRepository(orgId, repId);

            foreach ( long branchId in branchIds )
            {
                CheckBranchPermission(
                    orgId, repId, branchId, Permissions.change, trId, user, clientMachine);
            }

            mChained.UnhideBranches( orgId, repId, branchIds, trId, user, clientMachine );
        }

        /// <summary>
        /// Passes service startup on only when the chained handler also implements ICmService. When
        /// mChained is null the type test is false, so the call does nothing.
        /// </summary>
        public void InitService()
        {
            if ( mChained is ICmService )
                ( (ICmService)mChained ).InitService();
        }

        /// <summary>
        /// Same rule as InitService: shutdown reaches the chained handler only if it implements
        /// ICmService.
        /// </summary>
        public void ShutdownService()
        {
            if ( mChained is ICmService )
                ( (ICmService)mChained ).ShutdownService();
        }

        #region CheckPermission

        /// <summary>
        /// Asserts that brInfo is not null and that its RepId is not RepId.Invalid, then picks the
        /// permission by where the new branch goes. ParentBranch -1 means a top-level branch, which
        /// needs mktoplevelbranch on the repository; otherwise, for example with ParentBranch 5,
        /// mkchildbranch is checked on branch 5.
        /// </summary>
        static void CheckCreateBranchPermissions(
            uint orgId,
            BranchInfo brInfo,
            Guid trId,
            SEID user,
            string clientMachine)
        {
            CmAssert.CheckForNullParams(brInfo );
            CmAssert.AssertFalse(brInfo.RepId.Equals(RepId.Invalid));

            if (brInfo.ParentBranch != -1)
            {
                CheckBranchPermission(
                    orgId, brInfo.RepId, brInfo.ParentBranch,
                    Permissions.mkchildbranch, trId, user, clientMachine);
            }
            else
            {
                CheckRepositoryPermission(
                    orgId, brInfo.RepId, Permissions.mktoplevelbranch, user, clientMachine, true);
            }
        }

        /// <summary>
        /// Asks the organization's permission checker about a branch by id and transaction, so the
        /// checker looks up the branch's own ACL. On denial it calls ThrowRepoSecurityAclException
        /// with the repository and the permission name; it returns nothing, so callers rely on the
        /// throw.
        /// </summary>
        static void CheckBranchPermission(
            uint orgId,
            RepId repId,
            long objId,
            Permissions permission,
            Guid trId,
            SEID user,
            string clientMachine )
        {
            if (SecurityManager.SecurityFactory.GetCheckPermission(orgId).CheckRepObjectPermission(
                orgId, repId, objId, permission, ObjectType.Branch, trId, user, clientMachine))
                return;

            SecurityManager.SecurityHandler.ThrowRepoSecurityAclException(orgId, repId, permission.ToString());
        }

        /// <summary>
        /// Checks against an owner and ACL id the caller already has, so no lookup by transaction
        /// is needed. This suits read methods that have just fetched the branch. bExceptOnFail
        /// chooses between raising through ThrowSecurityAclException and returning false.
        /// </summary>
        static bool CheckPermission(
            uint orgId,
            RepId repId,
            long objId,
            SEID objOwner,
            long objAclId,
            Permissions permission,
            SEID user,
            string clientMachine,
            bool bExceptOnFail)
        {
            // If the checker grants the permission, the method returns true and the failure branch
            // below never runs.
            if (SecurityManager.SecurityFactory.GetCheckPermission(orgId).CheckRepObjectPermission(
                orgId, repId, objId, objOwner, objAclId, permission, user, clientMachine))
                return true;

            // When bExceptOnFail is false, a denial just makes the method return false;
            // GetBranchList and CheckBranchExists rely on this to filter without throwing.
            if ( bExceptOnFail )
                SecurityManager.SecurityHandler.ThrowSecurityAclException(repId, objId, permission.ToString());
            return false;
        }

        /// <summary>
        /// Checks a permission on the repository as a whole, not on one branch. Here the exception
        /// is built by NewSecurityAclException for an SOTRepository and thrown by this method
        /// itself.
        /// </summary>
        static bool CheckRepositoryPermission(
            uint orgId,
            RepId repId,
            Permissions permission,
            SEID user,
            string clientMachine,
            bool bExceptOnFail)
        {
            if (SecurityManager.SecurityFactory.GetCheckPermission(orgId).CheckRepositoryPermission(
                orgId, repId, permission, user, clientMachine))
                return true;

            if (bExceptOnFail)
                throw SecurityManager.SecurityHandler.NewSecurityAclException(
                    new SOTRepository(repId), permission.ToString());
            return false;
        }

        #endregion

        /// <summary>
        /// The next handler in the chain. It is set only by the first matching Chain call, and
        /// while it is null most operations return without doing anything.
        /// </summary>
        Interfaces.IServerBranchHandler mChained;
    }
} // namespace Codice.CM.Server
