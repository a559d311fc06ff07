/*
 * Builds a ChangesModel from a list of differences between two changesets. Build walks the list
 * once and routes each difference by its status into one of four lists. BuildChange copies path,
 * revision guid, size, timestamp and type from a RevisionInfo into a ChangeModel. Moved entries
 * take their destination as the main path and their origin as the source. Changed entries keep the
 * same path on both sides, with the base revision as the source.
 */
using System;
using System.Collections.Generic;

using Codice.CM.Common;
using Codice.CM.Common.Merge;

using WebAdmin.WorkbenchApi.Controllers.Models;
using WebAdmin.WorkspaceApi.Controllers.Uvcs;

namespace WebAdmin.WorkbenchApi.Controllers
{
    /// <summary>
    /// Sorts the differences between two changesets into the changed, added, moved and deleted
    /// lists of the API model. Unchanged entries are left out.
    /// </summary>
    internal static class BuildChangesModel
    {
        internal static ChangesModel Build(
            List<Difference> diffs, Guid srcChangeset, Guid dstChangeset)
        {
            List<ChangeModel> changed = new List<ChangeModel>();
            List<ChangeModel> added = new List<ChangeModel>();
            List<ChangeModel> moved = new List<ChangeModel>();
            List<ChangeModel> deleted = new List<ChangeModel>();

            // A null list still yields a model with four empty lists, never null lists.
            if (diffs != null)
            {
                foreach (Difference diff in diffs)
                {
                    // Statuses without a case here match nothing and are dropped from every list.
                    switch (diff.Status)
                    {
                        case Difference.DiffNodeStatus.Added:
                            added.Add(BuildChange(diff.Path, diff.RevInfo, null, null));
                            break;

                        case Difference.DiffNodeStatus.Deleted:
                            deleted.Add(BuildChange(diff.Path, diff.RevInfo, null, null));
                            break;

                        case Difference.DiffNodeStatus.Moved:
                            // The cast assumes that every Moved entry is a DiffMoved. Any other
                            // type would throw InvalidCastException.
                            DiffMoved move = (DiffMoved)diff;
                            moved.Add(BuildChange(
                                move.DstPath, move.DstRevInfo, move.SrcPath, move.SrcRevInfo));
                            break;

                        case Difference.DiffNodeStatus.Changed:
                        // Changed and Modified both land in the changed list, with the same path
                        // on both sides.
                        case Difference.DiffNodeStatus.Modified:
                            changed.Add(BuildChange(
                                diff.Path, diff.RevInfo, diff.Path, diff.Base));
                            break;
                    }
                }
            }

            return new ChangesModel
            {
                SrcChangeset = srcChangeset,
                DstChangeset = dstChangeset,
                Changed = changed,
                Added = added,
                Moved = moved,
                Deleted = deleted
            };
        }

        /// <summary>
        /// The Src* members are filled only when a source revision is given.
        /// </summary>
        static ChangeModel BuildChange(
            string path, RevisionInfo revInfo, string srcPath, RevisionInfo srcRevInfo)
        {
            // The revInfo argument is dereferenced unconditionally, so every caller must pass a
            // non-null revision.
            ChangeModel result = new ChangeModel
            {
                Path = path,
                Revision = revInfo.GUID,
                Size = revInfo.Size,
                Timestamp = revInfo.UtcTimeStamp,
                Type = GetDataType.FromEnumRevisionType(revInfo.Type)
            };

            // Added and deleted entries pass a null source, so their Src members keep their
            // default values.
            if (srcRevInfo == null)
                return result;

            result.SrcPath = srcPath;
            result.SrcRevision = srcRevInfo.GUID;
            result.SrcSize = srcRevInfo.Size;
            result.SrcTimestamp = srcRevInfo.UtcTimeStamp;

            return result;
        }
    }
}
