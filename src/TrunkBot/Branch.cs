/*
 * Plain data holders: a branch record, and a pair that joins a branch with a review.
 */
namespace TrunkBot
{
    /// <summary>
    /// FullName is the only field that can change after construction; the others are readonly.
    /// </summary>
    public class Branch
    {
        public readonly string Repository;
        public readonly int Id;
        public string FullName;
        public readonly string Owner;
        public readonly string Comment;

        public Branch(
            string repository,
            int id,
            string fullName,
            string owner,
            string comment
            )
        {
            Repository = repository;
            Id = id;
            FullName = fullName;
            Owner = owner;
            Comment = comment;
        }
    }

    /**
     * This type of object groups a Branch with its associated Review in a pair.
     */
    internal class BranchWithReview
    {
        /// <summary>
        /// Both fields are public and mutable, and nothing here sets them.
        /// </summary>
        internal Branch Branch;
        internal Review Review;
    }
}
