/*
 * Models one row of a code review diff view: a path, left and right side data, an entry type,
 * mount information and the underlying Difference. The RepSpec and Mount properties take the left
 * side only for OnlyLeft entries and the right side in every other case. CodeReviewData carries
 * each side's revision details and derives its repository spec from its own mount. The xlink
 * subclass marks sides that hold xlink data, and the xlink checks on an entry test the runtime
 * type of each side.
 */
using Codice.CM.Common.Mount;
using Codice.CM.Common.Merge;

namespace Codice.CM.Common
{
    // This class is the basic data structure for the code review diff view
    // Each entry of a diff view that we display in the diff view tree
    // is something like this one
    public class DiffViewEntry
    {
        /// <summary>
        /// Both sides start as plain CodeReviewData, so Left and Right are non-null after
        /// construction and the xlink checks return false until a side is replaced by a
        /// CodeReviewXlinkData.
        /// </summary>
        public DiffViewEntry()
        {
            Left = new CodeReviewData();
            Right = new CodeReviewData();
        }

        /// <summary>
        /// For OnlyLeft the left side is read; OnlyRight and all other types read Right, and the
        /// result is null when that side has no Mount.
        /// </summary>
        public RepositorySpec RepSpec
        {
            get
            {
                if (Type == EnumCodeReviewEntryType.OnlyLeft)
                    return Left.RepositorySpec;
                return Right.RepositorySpec;
            }
        }

        public MountPoint Mount
        {
            get
            {
                if (Type == EnumCodeReviewEntryType.OnlyLeft)
                    return Left.Mount;
                return Right.Mount;
            }
        }

        /// <summary>
        /// True only when both sides are xlink data, while HasAnyXlinkEntry is satisfied by either
        /// side.
        /// </summary>
        public bool IsXlinkChangedEntry()
        {
            return Left != null && Left is CodeReviewXlinkData &&
                Right != null && Right is CodeReviewXlinkData;
        }

        public bool HasAnyXlinkEntry()
        {
            return (Left != null && Left is CodeReviewXlinkData) ||
                (Right != null && Right is CodeReviewXlinkData);
        }

        /// <summary>
        /// An entry has a single contributor when its type says only one side exists.
        /// </summary>
        public bool IsSingleContributor()
        {
            return Type == EnumCodeReviewEntryType.OnlyLeft ||
                Type == EnumCodeReviewEntryType.OnlyRight;
        }

        public string Path;
        public CodeReviewData Left;
        public CodeReviewData Right;
        public EnumCodeReviewEntryType Type;
        public MountPointWithPath MountPointWithPath;
        public Difference Difference;
    }

    /// <summary>
    /// Adds the source path of a move to the regular entry fields.
    /// </summary>
    public class MovedCodeReviewEntry : DiffViewEntry
    {
        public string MovedFromPath;
    }

    public class CodeReviewData
    {
        /// <summary>
        /// Null when no Mount is set; otherwise the mount's repository spec.
        /// </summary>
        public RepositorySpec RepositorySpec
        {
            get
            {
                if (Mount != null)
                    return Mount.RepSpec;
                return null;
            }
        }

        public bool IsMergeType { get { return mbIsMergeType; } }

        /// <summary>
        /// The flag can only be raised; no member clears it once set.
        /// </summary>
        public void SetAsMergeType()
        {
            mbIsMergeType = true;
        }

        public string Owner;
        public string RevSpec;
        public RevisionInfo Revision;
        public MountPoint Mount;
        public bool bLocalData;
        public bool bEditable;
        public EnumRevisionType DataType;
        public bool bIsPurged;
        private bool mbIsMergeType;

        // Initial state of file/directory at the time the workspace status is checked.
        // -1 initial state is unknown, 0 not read-only, 1 read-only.
        public int FsProtection = -1;
    }

    public class CodeReviewXlinkData : CodeReviewData
    {
        public string XlinkData;
        public System.Guid XlinkGUID;
    }
}
