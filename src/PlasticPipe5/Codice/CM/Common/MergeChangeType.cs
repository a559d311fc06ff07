using System;

namespace PlasticPipe5.Codice.CM.Common
{
    /// <summary>
    /// Describes what kind of changes a RevisionMergeData has exhibited. This
    /// flags argument is useful to filter the multiple changes that merges
    /// can imply.
    /// </summary>
    [Serializable]
    [Flags]
    public enum MergeChangeType : short
    {
        /// <summary>
        /// Used to combine with "else if" cases when there are no mutual exclusive changes
        /// (this means, when many apply over the same revision and they are not incompatible).
        /// </summary>
        None = 0,

        /// <summary>
        /// The artifact was imported from another branch.
        /// </summary>
        Copied = 1,

        /// <summary>
        /// Same as an import, but the artifact dissappears from its branch and gets imported
        /// into the destination.
        /// </summary>
        Replaced = 2,

        /// <summary>
        /// The same artifact revision was changed in two branches and got merged together.
        /// </summary>
        Merged = 4,

        /// <summary>
        /// The artifact got the "same" location from a totally different place in both trees since
        /// the two branches were different.
        /// </summary>
        Moved = 8,

        /// <summary>
        /// The artifact was deleted in the source branch.
        /// </summary>
        Deleted = 16,

        /// <summary>
        /// The artifact was added in the source branch.
        /// </summary>
        Added = 32,

        /// <summary>
        /// Flag to show every merge type.
        /// </summary>
        All = Copied| Replaced| Merged| Moved| Deleted| Added
    }
}
