/*
 * Deletes stored file data of revisions uploaded during a merge that was not committed. It works
 * first in the root repository, then in each uncommitted writable xlink repository, walking xlink
 * children recursively. Revision ids come from solved intermediate file conflicts, and removal
 * failures are logged rather than thrown.
 */
using System.Collections.Generic;
using Codice.LogWrapper;

using Codice.CM.Common;
using Codice.CM.Common.Merge;
using Codice.CM.Common.Serialization;
using Codice.CM.Server.Merge;

namespace Codice.CM.Server.Merge
{
  internal static class RemoveNonCommittedFiles
  {
    internal static void Remove(
        uint orgId,
        RepId rootRepId,
        MergeConflictArray solvedConflicts,
        List<SolvedWritableXlinkConflict> xlinkConflicts,
        System.Guid trId,
        SEID user,
        string clientMachine,
        Interfaces.IServerItemHandler itemHandler)
    {
      RemoveUploadedData(
          orgId, rootRepId, GetRevisionIds(solvedConflicts),
          trId, user, clientMachine, itemHandler);

      RemoveForUncommittedXlinks(
          orgId, xlinkConflicts,
          trId, user, clientMachine, itemHandler);
    }

    static void RemoveForUncommittedXlinks(
        uint orgId,
        List<SolvedWritableXlinkConflict> xlinkConflicts,
        System.Guid trId,
        SEID user,
        string clientMachine,
        Interfaces.IServerItemHandler itemHandler)
    {
      foreach (var solvedConflict in xlinkConflicts)
      {
        // A committed xlink is skipped together with its children, which are not visited.
        if (solvedConflict.IsCommitted)
          continue;

        RemoveUploadedData(
            orgId, solvedConflict.Source.repInfo.Id,
            GetRevisionIds(solvedConflict.Source.PreviousSolvedConflicts),
            trId, user, clientMachine, itemHandler);

        if (solvedConflict.Children.Count > 0)
          RemoveForUncommittedXlinks(
              orgId, solvedConflict.Children,
              trId, user, clientMachine, itemHandler);
      }
    }

    /// <summary>
    /// Returns null for null or empty input, and only IntermediateFileConflict entries count.
    /// Example: result revision 42 with destination revision 40 adds 42, while result revision 40
    /// is skipped because it is the destination's own revision.
    /// </summary>
    static List<long> GetRevisionIds(MergeConflictArray solvedConflicts)
    {
      if (solvedConflicts == null || solvedConflicts.Count == 0)
        return null;

      var revIds = new List<long>();
      foreach (Codice.CM.Common.Merge.MergeConflict conflict in solvedConflicts)
      {
        IntermediateFileConflict fileConflict = conflict
            as IntermediateFileConflict;

        //Prefer the property if available because "Src.RevInfo.Id" could be
        //from a previous uploaded revision when the file had no changes
        if (fileConflict != null
            && fileConflict.ResultRevision != null
            && fileConflict.ResultRevision.Id != fileConflict.Dst.RevInfo.Id)
        {
          revIds.Add(fileConflict.ResultRevision.Id);
        }
      }
      return revIds;
    }

    static void RemoveUploadedData(
        uint orgId,
        RepId repId,
        List<long> uploadedRevs,
        System.Guid trId,
        SEID user,
        string clientMachine,
        Interfaces.IServerItemHandler itemHandler)
    {
      // Nothing to remove when the list is null or empty.
      if (uploadedRevs == null || uploadedRevs.Count == 0)
        return;
      try
      {
        itemHandler.RemoveFilesData(
          orgId, repId, uploadedRevs.ToArray(), trId, user, clientMachine);

        mLog.InfoFormat(
            "Removed unlinked revisions data in merge-to (repId:{0}).",
            repId);
      }
      catch (System.Exception e)
      {
        // The exception is logged and not rethrown, so the caller goes on with the remaining xlink
        // repositories.
        mLog.ErrorFormat(
            "Error removing unlinked revisions data in merge-to (repId:{0}). Error: {1}",
            repId, e.Message);
        mLog.DebugFormat("StackTrace: {0}", e.StackTrace);
      }
    }


    private static readonly ILog mLog = LogManager.GetLogger("Operations");
  }
}
