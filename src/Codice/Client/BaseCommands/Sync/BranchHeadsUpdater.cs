/*
 * Moves branch heads to match the foreign heads reported by the commit resolver. The static entry
 * point builds a private instance that holds the storage, resolver, mapper and repository
 * operations for one pass. For each head, the revision is turned into a changeset id through sync
 * storage and the reference name into a branch through the mapper. Heads without a changeset
 * mapping or a matching branch are skipped. The others are recorded on the branch, and then the
 * branch head is either set to the mapped changeset or restored to its original head.
 */
using System.Collections.Generic;
using Codice.CM.Common;
using Codice.Foreign;
using Codice.Client.BaseCommands.Sync.Storage;

namespace Codice.Client.BaseCommands.Sync
{
    public class BranchHeadsUpdater
    {
        /// <summary>
        /// Groups the three repository calls the updater makes. A null from GetBranch makes the
        /// head be skipped, and a null from GetNotMergedHeadsOnBranch means no restore.
        /// </summary>
        public interface IPlasticOperations
        {
            BranchInfo GetBranch(string brName);
            void UpdateBranchHead(long branchId, long changesetId);
            List<ChangesetInfo> GetNotMergedHeadsOnBranch(long branchId);
        }

        public static void UpdateBranchHeads(
            SyncStorage storage,
            Codice.Foreign.ICommitReferenceResolver commitResolver,
            GitBranchReferenceMapper branchMapper,
            IPlasticOperations plasticOperations)
        {
            BranchHeadsUpdater updater = new BranchHeadsUpdater(storage, commitResolver,
                branchMapper, plasticOperations);
            updater.UpdateHeads();
        }

        private BranchHeadsUpdater(
            SyncStorage storage,
            Codice.Foreign.ICommitReferenceResolver branchResolver,
            GitBranchReferenceMapper refMapper,
            IPlasticOperations plasticOperations)
        {
            mSyncStorage = storage;
            mBranchResolver = branchResolver;
            mRefMapper = refMapper;
            mPlasticOperations = plasticOperations;
        }

        private void UpdateHeads()
        {
            // An empty list ends the pass before any storage or repository call is made.
            IList<ForeignReference> heads = mBranchResolver.GetHeadsToUpdate();

            if (heads.Count == 0)
                return;

            foreach (ForeignReference head in heads)
            {
                long csetId = mSyncStorage.GetChangesetMapping(head.Revision);

                // A result of -1 means the revision has no changeset mapping yet, so this head is
                // left alone.
                if (csetId == -1)
                    continue;

                string brName = mRefMapper.GetBranchNameFromReference(head.Name);
                BranchInfo brInfo = mPlasticOperations.GetBranch(brName);

                if (brInfo == null)
                    continue;

                // The reference and its mapped changeset are saved before the restore decision, so
                // they are stored whichever way the head is then set.
                mRefMapper.SaveForeignReferenceInBranch(brInfo.Id, head.Name, csetId);

                if (NeedToRestoreTheBranchHead(head.Name, brInfo))
                    RestorePreviousBranchHead(head.Name, brInfo);
                else
                    UpdateBranchHead(brInfo.Id, csetId);
            }
        }

        /// <summary>
        /// Returns true only when the branch has two or more unmerged heads, the mapper knows an
        /// original head for the reference other than 0 or -1, and that original changeset has no
        /// foreign revision mapping. For example, two unmerged heads and an original head of 57
        /// with no mapping give true, and the branch head goes back to 57.
        /// </summary>
        private bool NeedToRestoreTheBranchHead(string refName, BranchInfo brInfo)
        {
            IList<ChangesetInfo> reviveableHeads = mPlasticOperations.GetNotMergedHeadsOnBranch(brInfo.Id);

            if (reviveableHeads == null)
                return false;

            if (reviveableHeads.Count <= 1)
                return false;

            long originalBrHead = mRefMapper.GetOriginalBranchHead(refName);

            if (originalBrHead == 0 || originalBrHead == -1)
                return false;

            string originalBrHeadMapping = mSyncStorage.GetChangesetMapping(originalBrHead);

            return ForeignRevision.IsNullOrEmpty(originalBrHeadMapping);
        }

        private void RestorePreviousBranchHead(string refName, BranchInfo brInfo)
        {
            // The original head is read again here, and -1 leaves the branch head unchanged.
            long csetId = mRefMapper.GetOriginalBranchHead(refName);

            if (csetId == -1)
                return;

            UpdateBranchHead(brInfo.Id, csetId);
        }

        private void UpdateBranchHead(long brId, long csetId)
        {
            mPlasticOperations.UpdateBranchHead(brId, csetId);
        }

        private SyncStorage mSyncStorage;

        private ICommitReferenceResolver mBranchResolver;
        private IPlasticOperations mPlasticOperations;
        private GitBranchReferenceMapper mRefMapper;
    }
}
