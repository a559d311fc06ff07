/*
 * Builds the DiffViewEntry objects used for diff and code review views: added items fill only the
 * right side, deleted items only the left, and changed or moved items fill both sides. Revision
 * sides get their revision, owner name and changeset text from FillEntryDataFromRev. Xlink sides
 * are replaced by CodeReviewXlinkData built from the xlink. Whenever both sides exist, the entry's
 * Type comes from CalculateTypeFromContent, which marks it Different when the file-system
 * protections or the revision hashes differ and Equals otherwise.
 */
using Codice.CM.Common;
using Codice.CM.Common.Mount;
using Codice.CM.Common.Tree;
using Codice.Client.Common;
using Codice.Client.Common.Xlinks;

namespace Codice.Client.BaseCommands.Differences
{
    public class DiffViewEntryBuilder
    {
        public DiffViewEntryBuilder(BranchResolver brResolver)
        {
            // Turns xlinks into the readable target data stored on xlink sides.
            mXlinkDataGenerator = new HumanReadableXlinkDataGenerator(brResolver);
        }

        /// <summary>
        /// bIsLocalData is stored only on the right side, the one that exists for an added entry.
        /// </summary>
        public DiffViewEntry CreateAddedReviewEntry(
            MountPoint mount,
            RevisionInfo revInfo,
            string path,
            EnumRevisionType dataType,
            bool bIsLocalData)
        {
            DiffViewEntry newEntry = new DiffViewEntry();

            newEntry.Type = EnumCodeReviewEntryType.OnlyRight;
            newEntry.Path = path;

            newEntry.Right.Mount = mount;
            newEntry.Right.DataType = dataType;
            newEntry.Right.bLocalData = bIsLocalData;

            FillEntryDataFromRev(newEntry.Right, revInfo);
            return newEntry;
        }

        public DiffViewEntry CreateXlinkAddedReviewEntry(
            MountPoint mount,
            Xlink xlink,
            string path)
        {
            var newEntry = new DiffViewEntry();
            newEntry.Path = path;
            newEntry.Type = EnumCodeReviewEntryType.OnlyRight;

            // The right side is replaced by a fresh xlink data object rather than filled in place.
            newEntry.Right = GetEntryDataFromXlink(mount, xlink);

            return newEntry;
        }

        public DiffViewEntry CreateDeletedReviewEntry(
            MountPoint mount,
            RevisionInfo revInfo,
            string path,
            EnumRevisionType dataType)
        {
            DiffViewEntry newEntry = new DiffViewEntry();

            newEntry.Type = EnumCodeReviewEntryType.OnlyLeft;
            newEntry.Path = path;

            newEntry.Left.Mount = mount;
            newEntry.Left.DataType = dataType;

            FillEntryDataFromRev(newEntry.Left, revInfo);
            return newEntry;
        }

        public DiffViewEntry CreateXlinkDeletedReviewEntry(
            MountPoint mount,
            Xlink xlink,
            string path)
        {
            var newEntry = new DiffViewEntry();
            newEntry.Path = path;
            newEntry.Type = EnumCodeReviewEntryType.OnlyLeft;

            newEntry.Left = GetEntryDataFromXlink(mount, xlink);

            return newEntry;
        }

        /// <summary>
        /// No Type is set before CalculateTypeFromContent; the result depends only on the two
        /// revisions, and FsProtection is still at its default on both sides here.
        /// </summary>
        public DiffViewEntry CreateChangedReviewEntry(
            MountPoint mount,
            RevisionInfo revInfo,
            RevisionInfo baseRevInfo,
            string path,
            EnumRevisionType dataType,
            bool bIsLocalData)
        {
            DiffViewEntry newEntry = new DiffViewEntry();
            newEntry.Path = path;

            newEntry.Right.Mount = mount;
            newEntry.Right.DataType = dataType;
            newEntry.Right.bLocalData = bIsLocalData;

            newEntry.Left.Mount = mount;
            newEntry.Left.DataType = dataType;

            // Mount is set on both sides before FillEntryDataFromRev runs, which resolves the
            // owner through RepositorySpec.
            FillEntryDataFromRev(newEntry.Right, revInfo);
            FillEntryDataFromRev(newEntry.Left, baseRevInfo);

            CalculateTypeFromContent(newEntry);
            return newEntry;
        }

        /// <summary>
        /// Reuses the plain changed entry, then stores the protections on it.
        /// </summary>
        public DiffViewEntry CreateChangedWithFsProtReviewEntry(
            MountPoint mount,
            RevisionInfo revInfo,
            RevisionInfo baseRevInfo,
            int fsProt,
            int baseFsProt,
            string path,
            EnumRevisionType dataType,
            bool bIsLocalData)
        {
            DiffViewEntry newEntry = CreateChangedReviewEntry(
                mount,
                revInfo,
                baseRevInfo,
                path,
                dataType,
                bIsLocalData);

            newEntry.Left.FsProtection = baseFsProt;
            newEntry.Right.FsProtection = fsProt;

            // The type has to be worked out again because the first calculation ran before the
            // protections were set; with equal hashes but protections 420 and 493 it changes from
            // Equals to Different.
            CalculateTypeFromContent(newEntry);

            return newEntry;
        }

        public DiffViewEntry CreateXlinkChangedReviewEntry(
            MountPoint mount,
            Xlink xlink,
            Xlink baseXlink,
            string path)
        {
            var newEntry = new DiffViewEntry();
            newEntry.Path = path;

            // The base xlink may be the same object as the current xlink, for example when the
            // adapter reports no content change.
            newEntry.Right = GetEntryDataFromXlink(mount, xlink);
            newEntry.Left = GetEntryDataFromXlink(mount, baseXlink);

            CalculateTypeFromContent(newEntry);
            return newEntry;
        }

        public DiffViewEntry CreateXlinkChangedWithFsProtReviewEntry(
            MountPoint mount,
            Xlink xlink,
            Xlink baseXlink,
            int fsProt,
            int baseFsProt,
            string path)
        {
            DiffViewEntry newEntry = CreateXlinkChangedReviewEntry(
                mount, xlink, baseXlink, path);

            newEntry.Left.FsProtection = baseFsProt;
            newEntry.Right.FsProtection = fsProt;

            // Recalculated for the same reason as in the revision variant: protections are set
            // after the first calculation.
            CalculateTypeFromContent(newEntry);
            return newEntry;
        }

        /// <summary>
        /// A move with no base revision is shown as right-only, with the source path kept in
        /// MovedFromPath.
        /// </summary>
        public MovedCodeReviewEntry CreateMovedReviewEntry(
            MountPoint mount,
            RevisionInfo revInfo,
            string dstPath,
            string srcPath,
            EnumRevisionType dataType)
        {
            MovedCodeReviewEntry newEntry = new MovedCodeReviewEntry();

            newEntry.Type = EnumCodeReviewEntryType.OnlyRight;
            newEntry.Path = dstPath;
            newEntry.MovedFromPath = srcPath;

            newEntry.Right.Mount = mount;
            newEntry.Right.DataType = dataType;

            FillEntryDataFromRev(newEntry.Right, revInfo);
            return newEntry;
        }

        /// <summary>
        /// Unlike CreateMovedReviewEntry, both sides are filled, so the type reflects whether the
        /// moved item's content also changed.
        /// </summary>
        public MovedCodeReviewEntry CreateMovedWithBaseRevReviewEntry(
            MountPoint mount,
            RevisionInfo revInfo,
            RevisionInfo baseRev,
            string dstPath,
            string srcPath,
            EnumRevisionType dataType)
        {
            MovedCodeReviewEntry newEntry = new MovedCodeReviewEntry();
            newEntry.Path = dstPath;
            newEntry.MovedFromPath = srcPath;

            newEntry.Right.Mount = mount;
            newEntry.Right.DataType = dataType;
            newEntry.Left.Mount = mount;
            newEntry.Left.DataType = dataType;

            FillEntryDataFromRev(newEntry.Right, revInfo);
            FillEntryDataFromRev(newEntry.Left, baseRev);

            CalculateTypeFromContent(newEntry);
            return newEntry;
        }

        /// <summary>
        /// Either kind of difference is enough for Different; Equals needs both sides present with
        /// equal protections and, when both revisions exist, equal hashes.
        /// </summary>
        public static void CalculateTypeFromContent(DiffViewEntry entry)
        {
            if (HasFsChanges(entry) || HasContentChanges(entry))
            {
                entry.Type = EnumCodeReviewEntryType.Different;
                return;
            }

            entry.Type = EnumCodeReviewEntryType.Equals;
        }

        /// <summary>
        /// A null xlink still gives an empty data object with no GUID, xlink data or mount, so the
        /// side is never null.
        /// </summary>
        CodeReviewXlinkData GetEntryDataFromXlink(
            MountPoint mount,
            Xlink xlink)
        {
            CodeReviewXlinkData data = new CodeReviewXlinkData();

            if (xlink == null)
                return data;

            data.XlinkGUID = xlink.GUID;
            data.XlinkData = mXlinkDataGenerator.GetXlinkData(
                mount.RepSpec, xlink);
            data.Mount = mount;

            return data;
        }

        /// <summary>
        /// The revision is stored even when null, and owner and changeset text are filled only for
        /// a non-null revision.
        /// </summary>
        static void FillEntryDataFromRev(CodeReviewData data, RevisionInfo revInfo)
        {
            data.Revision = revInfo;

            if (revInfo == null)
                return;

            // The owner's security id is resolved to a name through the user info of the server in
            // the side's repository spec.
            data.Owner = GetNameFromSEID(data.RepositorySpec.Server, revInfo.Owner);
            data.RevSpec = revInfo.ChangesetToString();
        }

        static string GetNameFromSEID(
            string server,
            SEID seid)
        {
            return UserInfo.Get().GetNameFromSeidOnServer(
                server,
                seid);
        }

        static bool HasFsChanges(DiffViewEntry entry)
        {
            if (entry.Left != null &&
                entry.Right != null &&
                entry.Left.FsProtection != entry.Right.FsProtection)
                return true;

            return false;
        }

        static bool HasContentChanges(DiffViewEntry entry)
        {
            // Any missing side or revision means no content change is reported.
            if (entry.Left != null &&
                entry.Right != null &&
                entry.Left.Revision != null &&
                entry.Right.Revision != null &&
                !entry.Left.Revision.Hash.Equals(entry.Right.Revision.Hash))
                return true;

            return false;
        }

        HumanReadableXlinkDataGenerator mXlinkDataGenerator;
    }
}
