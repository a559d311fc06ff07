namespace Codice.CM.Common
{
    /// <summary>
    /// Branch data used to calculate the branch name.
    /// </summary>
    public interface IBranchNameResolverData
    {
        /// <summary>
        /// Name of the branch.
        /// </summary>
        string BranchName { get; set; }

        /// <summary>
        /// Parent branch id.
        /// </summary>
        long ParentBranchId { get; }

        /// <summary>
        /// Branch id.
        /// </summary>
        long BranchId { get; }
    }
}
