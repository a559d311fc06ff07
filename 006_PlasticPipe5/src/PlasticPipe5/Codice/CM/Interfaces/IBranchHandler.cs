using PlasticPipe5.Codice.CM.Common;

namespace PlasticPipe5.Codice.CM.Interfaces
{
    /// <summary>
    /// Branch operations; the first CreateBranch overload takes the repository from the BranchInfo.
    /// </summary>
    public interface IBranchHandler
    {
        BranchInfo CreateBranch(BranchInfo info);
        /// <summary>
        /// This overload sets the creation time explicitly in UTC ticks.
        /// </summary>
        BranchInfo CreateBranch(
            BranchInfo info,
            ulong utcTimeTicks);

        void DeleteBranch(long repId, long branchId);

        void RenameBranch(long repId, long branchId, string newName);

        BranchInfo GetBranchInfo(long repId, System.Guid brGuid);
        BranchInfo GetBranchInfo(long repId, long branchId);
        BranchInfo GetBranchInfoByName(long repId, string brName);

        BranchInfo[] GetBranchList(long repId);

        MergeLink[] GetBranchHistory(long repId, long branchId);

        BranchInfo GetMainBranch(long repId);

        /// <summary>
        /// Points the head of the branch to the given changeset.
        /// </summary>
        void UpdateBranchHead(long repId, long branchId, long changesetId);

        bool IsBranchEmpty(long repId, long branchId);
    }
}
