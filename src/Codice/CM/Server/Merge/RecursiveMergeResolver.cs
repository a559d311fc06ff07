/*
 * Builds a virtual common ancestor when a merge has more than one common ancestor changeset, and
 * gives it to the base merge resolver as the merge base. RecursiveMerge folds the ancestor list
 * pairwise. For each pair it finds that pair's own common ancestors, merges them recursively into
 * a base, and three-way merges the pair on that base through MergeIntermediateTrees, registering a
 * new virtual changeset for each result. The latest virtual tree and a node finder over it stay in
 * instance fields, so item lookups for non-positive revision ids work only after a build has run.
 * File conflicts met in intermediate merges are kept by item id and linked to the final merge's
 * file conflicts.
 */
using System;
using System.Text;
using System.Collections;
using System.Collections.Generic;

using Codice.LogWrapper;
using Codice.Utils;

using Codice.CM.Common;
using Codice.CM.Common.Merge;
using Codice.CM.Common.Serialization;
using Codice.CM.Common.Tree;
using Codice.CM.Server.Diff;

namespace Codice.CM.Server.Merge
{
  public class RecursiveMergeResolver : MergeResolver
  {
    public RecursiveMergeResolver(
        CalculateConnections calcConn,
        HashAlgorithmType hashAlgorithmType,
        MergeResolver.ITreeProvider treeProvider,
        ITreeRevisionProvider treeRevProvider)
      : base(treeProvider, treeRevProvider)
    {
      mHashAlgorithmType = hashAlgorithmType;
      mCalcConn = calcConn;
    }

    public override TreeNode GetTreeForRevision(
        uint orgId,
        RepId repId,
        long revId,
        long itemId,
        Guid trId,
        SEID user,
        string clientMachine)
    {
      // Positive revision ids are real revisions loaded by the base resolver. Zero or negative ids
      // are answered from the current virtual ancestor tree, which throws if no tree has been
      // built or the item is not in it.
      if (revId > 0)
        return base.GetTreeForRevision(
            orgId, repId, revId, itemId, trId, user, clientMachine);

      return GetVirtualTreeForItem(itemId).Tree;
    }

    internal ItemVirtualTreeInfo CalculateVirtualTreeForItem(
        uint orgId,
        MergeSource mergeSource,
        long itemId,
        Guid trId,
        SEID user,
        string clientMachine)
    {
      List<long> commonAncestorCsets = mCalcConn.CalculateCommonAncestors(mergeSource, trId);

      Dictionary<long, TreeNode> indexedTrees = GetMergeTrees(
          orgId,
          mergeSource.repInfo.Id,
          mergeSource.srcCsetId,
          mergeSource.dstCsetId,
          commonAncestorCsets == null ? null : commonAncestorCsets.ToArray(),
          trId, user, clientMachine);

      // The virtual ancestor records go into a list that is not kept. The call is made for its
      // effect on mVirtualAncestorTree and mNodeFinder, which GetVirtualTreeForItem reads next.
      BuildVirtualAncestorTree(
          orgId,
          mergeSource.repInfo,
          mergeSource.srcCsetId,
          mergeSource.dstCsetId,
          commonAncestorCsets,
          new List<VirtualAncestor>(),
          indexedTrees,
          trId,
          user,
          clientMachine);

      return GetVirtualTreeForItem(itemId);
    }

    public TreeNode CalculateVirtualAncestorTree(
        uint orgId,
        RepositoryInfo repInfo,
        long srcCsetId,
        long dstCsetId,
        long[] ancestorCsetIds,
        Guid trId,
        SEID user,
        string clientMachine)
    {
      Dictionary<long, TreeNode> indexedTrees = GetMergeTrees(
          orgId,
          repInfo.Id,
          srcCsetId,
          dstCsetId,
          ancestorCsetIds,
          trId,
          user,
          clientMachine);

      // The final folded tree is returned without being made current. With two or more ancestors,
      // the intermediate steps of RecursiveMerge still overwrite the current virtual tree.
      Ancestor ancestor = RecursiveMerge(
          orgId,
          repInfo,
          ancestorCsetIds,
          new List<VirtualAncestor>(),
          indexedTrees,
          trId,
          user,
          clientMachine);

      // An empty ancestor list gives a null Ancestor and a missing tree gives a null Tree; both
      // are reported as no common ancestor.
      if (ancestor == null || ancestor.Tree == null)
        throw new CmException(
            "NO_COMMON_ANCESTOR", srcCsetId, dstCsetId, repInfo.ToString());

      return ancestor.Tree;
    }

    protected override void AdjustResult(
        MergeTreeResult result,
        List<DiffChanged> addsToApply,
        List<DiffMoved> movesToApply,
        PathInConflictWarnings srcPathInConflictWarnings,
        PathInConflictWarnings dstPathInConflictWarnings,
        TreeNode srcTree,
        TreeNode dstTree,
        MergeConflictArray previousSolvedConflicts)
    {
      base.AdjustResult(
          result,
          addsToApply,
          movesToApply,
          srcPathInConflictWarnings,
          dstPathInConflictWarnings,
          srcTree,
          dstTree,
          previousSolvedConflicts);

      // Runs after the base adjustments so the final file conflicts exist. Each one whose source
      // item matches a stored intermediate file conflict is linked to it as a composed conflict.
      ProcessFileConflicts(result);
    }

    protected override TreeNode GetAncestorTree(
        uint orgId,
        RepositoryInfo repInfo,
        long srcCsetId,
        long dstCsetId,
        long[] ancestorCsetIds,
        MergeResult mergeResult,
        Dictionary<long, TreeNode> indexedTrees,
        Guid trId,
        SEID user,
        string clientMachine)
    {
      // A fresh list on each call, so the merge result records only the virtual ancestors of this
      // build.
      mergeResult.VirtualAncestors = new List<VirtualAncestor>();

      this.BuildVirtualAncestorTree(
          orgId,
          repInfo,
          srcCsetId,
          dstCsetId,
          ancestorCsetIds,
          mergeResult.VirtualAncestors,
          indexedTrees,
          trId,
          user,
          clientMachine);

      // Set during the build by SetCurrentVirtualAncestorTree, which throws rather than leave it
      // null.
      return mVirtualAncestorTree;
    }

    /// <summary>
    /// Folds the ancestors and makes the outcome the current virtual tree. Throws
    /// NO_COMMON_ANCESTOR when the list is empty or the folded tree is null.
    /// </summary>
    void BuildVirtualAncestorTree(
        uint orgId,
        RepositoryInfo repInfo,
        long srcCsetId,
        long dstCsetId,
        IList<long> ancestorCsetIds,
        List<VirtualAncestor> virtualAncestors,
        Dictionary<long, TreeNode> indexedTrees,
        Guid trId,
        SEID user,
        string clientMachine)
    {
      SetCurrentVirtualAncestor(
          repInfo,
          RecursiveMerge(
              orgId,
              repInfo,
              ancestorCsetIds,
              virtualAncestors,
              indexedTrees,
              trId,
              user,
              clientMachine),
          srcCsetId,
          dstCsetId);
    }

    void SetCurrentVirtualAncestor(
        RepositoryInfo repInfo,
        Ancestor virtualAncestor,
        long srcCsetId,
        long dstCsetId)
    {
      if (virtualAncestor == null)
        throw new CmException(
            "NO_COMMON_ANCESTOR", srcCsetId, dstCsetId, repInfo.ToString());

      SetCurrentVirtualAncestorTree(repInfo, virtualAncestor.Tree, srcCsetId, dstCsetId);
    }

    protected void SetCurrentVirtualAncestorTree(
        RepositoryInfo repInfo,
        TreeNode virtualAncestor,
        long srcCsetId,
        long dstCsetId)
    {
      if (virtualAncestor == null)
        throw new CmException(
            "NO_COMMON_ANCESTOR", srcCsetId, dstCsetId, repInfo.ToString());

      // Both fields are replaced together so the finder always indexes the current tree. Any later
      // call overwrites the earlier tree, including nested calls inside RecursiveMerge.
      mVirtualAncestorTree = virtualAncestor;
      mNodeFinder = new TreeNodeFinder(mVirtualAncestorTree);
    }

    /// <summary>
    /// Folds the ancestor list left to right. With ancestors A, B and C, A and B are merged on a
    /// base built from their own common ancestors into virtual changeset V1. Then V1 and C are
    /// merged on the base of V1 and C into V2, and Ancestor(tree of V2, V2) is returned. V1 is
    /// registered with mCalcConn before the next pass asks for the common ancestors of V1 and C.
    /// </summary>
    Ancestor RecursiveMerge(
        uint orgId,
        RepositoryInfo repInfo,
        IList<long> commonAncestors,
        List<VirtualAncestor> virtualAncestors,
        Dictionary<long, TreeNode> indexedTrees,
        Guid trId,
        SEID user,
        string clientMachine)
    {
      // No ancestors gives null and a single ancestor needs no merging; these two cases end the
      // recursion.
      if (commonAncestors.Count == 0)
        return null;

      if (commonAncestors.Count == 1)
        return new Ancestor(
            GetTree(commonAncestors[0], indexedTrees),
            commonAncestors[0]);

      mLog.DebugFormat(
          "RecursiveMergeStrategy.RecursiveMerge going to calculate merge for {0} ancestors: {1}",
          commonAncestors.Count, GetAncestorsList(commonAncestors));

      Queue<long> toMerge = new Queue<long>();

      foreach (long commonAnc in commonAncestors)
        toMerge.Enqueue(commonAnc);

      var ancestor = toMerge.Dequeue();
      var ancestorTree = GetTree(ancestor, indexedTrees);

      // Shared by every pairwise merge at this level, so directory conflicts solved in one step
      // reach the FindMerge calls of later steps.
      var unsolvedDirectoryConflicts = new List<MergeConflict>();

      while (toMerge.Count > 0)
      {
        var dst = toMerge.Dequeue();
        var dstTree = GetTree(dst, indexedTrees);

        mLog.DebugFormat(
            "RecursiveMergeStrategy.RecursiveMerge - merging {0} and {1}",
            ancestor, dst);

        // The pair may itself have several common ancestors. Their trees are fetched and then
        // folded by the recursive call into the base for this pair.
        long[] recursiveAncestor = GetCommonAncestor(
            orgId,
            repInfo,
            ancestor,
            dst,
            trId);

        AddRecursiveCommonAncestorTrees(
            orgId,
            repInfo.Id,
            recursiveAncestor,
            indexedTrees,
            trId,
            user,
            clientMachine);

        Ancestor virtualAncestor = RecursiveMerge(
            orgId,
            repInfo,
            recursiveAncestor,
            virtualAncestors,
            indexedTrees,
            trId,
            user,
            clientMachine);

        // Must follow the recursive call, which may set its own nested virtual trees. Must precede
        // MergeIntermediateTrees, which takes mVirtualAncestorTree as base. Throws when the pair
        // has no common ancestor, so virtualAncestor is not null below.
        this.SetCurrentVirtualAncestor(
            repInfo,
            virtualAncestor,
            ancestor, dst);

        VirtualAncestor ancestorInfo = new VirtualAncestor();
        ancestorInfo.SrcChangeset = ancestor;
        ancestorInfo.DstChangeset = dst;
        ancestorInfo.Bases = recursiveAncestor;
        ancestorInfo.UsedAncestor = virtualAncestor.ChangesetId;
        // Registers a new virtual changeset for the merged pair. Its id is both the record id and
        // the resultChangeset given to the tree builders.
        ancestorInfo.Id = this.AddVirtualAncestorMergeInfo(ancestor, dst);

        virtualAncestors.Add(ancestorInfo);

        ancestorTree = MergeIntermediateTrees(
            orgId,
            mVirtualAncestorTree,
            ancestorTree,
            dstTree,
            unsolvedDirectoryConflicts,
            ancestorInfo.Id,
            trId,
            user,
            clientMachine);

        // The virtual changeset replaces the running ancestor, so the next pair is this result and
        // the next queued changeset.
        ancestor = ancestorInfo.Id;
      }

      return new Ancestor(ancestorTree, ancestor);
    }

    void AddRecursiveCommonAncestorTrees(
        uint orgId,
        RepId repId,
        long[] commonAncestors,
        Dictionary<long, TreeNode> indexedTrees,
        Guid trId,
        SEID user,
        string clientMachine)
    {
      // Only trees not already in the shared dictionary are fetched, in one batch. The returned
      // array is read by position, matching the request order.
      List<long> treesToGet = new List<long>();

      foreach (long commonAnc in commonAncestors)
        if (!indexedTrees.ContainsKey(commonAnc))
          treesToGet.Add(commonAnc);

      if (treesToGet.Count == 0)
        return;

      int start = Environment.TickCount;

      TreeNode[] trees = mTreeProvider.GetTrees(
          orgId,
          repId,
          treesToGet.ToArray(),
          trId,
          user,
          clientMachine);

      for (int i = 0; i < treesToGet.Count; i++)
        indexedTrees[treesToGet[i]] = trees[i];

      // Elapsed time is only computed and formatted when debug logging is on.
      if (!mLog.IsDebugEnabled())
        return;

      int timeMs = Environment.TickCount - start;

      mLog.DebugFormat(
          "Merge get trees for recursive common ancestors {0} at repository {1}: {2} ms",
          JoinCsets(",", treesToGet),
          repId,
          timeMs);
    }

    /// <summary>
    /// Asks mCalcConn for a virtual changeset for the two inputs and records a merge link from the
    /// second input to it.
    /// </summary>
    long AddVirtualAncestorMergeInfo(long ancestor0, long ancestor1)
    {
      long ancestorCsetId = mCalcConn.AddVirtualAncestorCset(
          ancestor0, ancestor1);

      MergeLink link = new MergeLink();
      link.SrcCsetId = ancestor1;
      link.DstCsetId = ancestorCsetId;

      mCalcConn.AddMergeLink(link);

      return ancestorCsetId;
    }

    /// <summary>
    /// Pairs a tree with the changeset id it stands for, real or virtual.
    /// </summary>
    class Ancestor
    {
      public Ancestor(TreeNode tree, long changesetId)
      {
        this.Tree = tree;
        this.ChangesetId = changesetId;
      }

      public TreeNode Tree;
      public long ChangesetId;
    }

    /// <summary>
    /// Three-way merges src and dst on ancestor and returns the resulting tree. An input tree is
    /// returned as is when only one side differs from the base revision, both sides are the same
    /// revision, or the merge finds nothing to do. Otherwise directory conflicts are solved on both
    /// sides until none remain. If a round leaves them unchanged, an error is logged and the base
    /// tree is returned instead.
    /// </summary>
    public TreeNode MergeIntermediateTrees(
        uint orgId,
        TreeNode ancestor,
        TreeNode src,
        TreeNode dst,
        List<MergeConflict> unsolvedDirectoryConflicts,
        long resultChangeset,
        Guid trId,
        SEID user,
        string clientMachine)
    {
      // Example: src at the base revision 7 and dst at 9 returns dst, since only dst changed.
      if (src.RevInfo.Id == ancestor.RevInfo.Id)
        return dst;

      if (dst.RevInfo.Id == ancestor.RevInfo.Id)
        return src;

      if (src.RevInfo.Id == dst.RevInfo.Id)
        return dst;

      MergeTree result = new MergeTree();
      result.FindMerge(
          ancestor,
          src,
          dst,
          unsolvedDirectoryConflicts);

      if (result.Result.IsEmpty())
        return dst;

      MergeIntermediateSourceTreeBuilder intermediateSrcBuilder =
          new MergeIntermediateSourceTreeBuilder(
              this,
              mIdGenerator,
              ancestor,
              resultChangeset);

      MergeIntermediateDestinationTreeBuilder intermediateDstBuilder =
          new MergeIntermediateDestinationTreeBuilder(
              this,
              mIdGenerator,
              mHashAlgorithmType,
              ancestor,
              resultChangeset);

      // From here src and dst are the trees returned by the builders, so conflict solving and
      // applied changes act on those trees.
      src = intermediateSrcBuilder.BuildTreeToChange(src);
      dst = intermediateDstBuilder.BuildTreeToChange(dst);

      IList directoryConflicts = GetDirectoryConflicts(result);
      IList solvedDirectoryConflicts = new ArrayList();

      // Each round solves every listed conflict on both sides and merges again; the new merge
      // gives the conflicts still left.
      while (directoryConflicts.Count > 0)
      {
        foreach (DirectoryConflict conflict in directoryConflicts)
        {
          intermediateSrcBuilder.SolveDirectoryConflict(orgId, src, conflict, trId, user, clientMachine);
          intermediateDstBuilder.SolveDirectoryConflict(orgId, dst, conflict, trId, user, clientMachine);
          solvedDirectoryConflicts.Add(conflict);
        }

        result = new MergeTree();
        result.FindMerge(
            ancestor,
            src,
            dst,
            unsolvedDirectoryConflicts);

        IList newDirectoryConflicts = GetDirectoryConflicts(result);

        // A round leaving the same conflicts with the same diffs would repeat without end, so the
        // merge gives up and falls back to the base tree.
        if (!AreConflictsChanged(directoryConflicts, newDirectoryConflicts))
        {
          mLog.ErrorFormat(
              "The intermediate tree from base:{0} src:{1} dst:{2} can't be solved",
              ancestor.RevInfo.Changeset,
              src.RevInfo.Changeset,
              dst.RevInfo.Changeset);

          return ancestor;
        }

        directoryConflicts = newDirectoryConflicts;
      }

      // Records the solved conflicts, except copy-merge writable xlink conflicts, in the list
      // passed to later FindMerge calls.
      AddUnsolvedDirectoryConflicts(
        solvedDirectoryConflicts,
        unsolvedDirectoryConflicts);

      // File conflicts are wrapped before the operations are applied, so the destination builder
      // receives intermediate file conflicts.
      UpgradeFileConflictsToIntermediateFileConflicts(
          result.Result.FileConflicts);

      ApplyOperations(
          intermediateDstBuilder,
          dst,
          result.Result);

      // Linking to earlier intermediate conflicts must come before the stored list is updated, or
      // each conflict would be matched against itself.
      ProcessFileConflicts(
          result.Result);

      UpdateInermediateFileConflicts(
          result.Result.FileConflicts);

      return dst;
    }

    /// <summary>
    /// Returns the conflicts to solve automatically: all non-xlink directory conflicts, every
    /// read-only xlink conflict and the writable xlink conflicts that are not copy merges. Copy
    /// merges are applied as changes in GetChangesToApply instead.
    /// </summary>
    static IList GetDirectoryConflicts(MergeTree merge)
    {
      //We must generate intermediates for writable xlink conflicts too
      ArrayList directoryConflicts = merge.Result.GetAllDirectoryConflictsWithoutXlinkConflicts();
      directoryConflicts.AddRange(merge.Result.ReadonlyXlinkConflicts);
      foreach (WritableXlinkConflict conflict in merge.Result.WritableXlinkConflicts)
      {
        if (!conflict.IsCopyMerge)
        {
          directoryConflicts.Add(conflict);
        }
      }

      return directoryConflicts;
    }

    /// <summary>
    /// True when the counts differ, a new conflict has no equal old one, or an equal pair differs
    /// in its source or destination diff. Example: old [X] and new [X'], where X' equals X but its
    /// source diff has another path, gives true, so solving continues.
    /// </summary>
    static bool AreConflictsChanged(
        IList oldDirectoryConflicts,
        IList newDirectoryConflicts)
    {
      if (oldDirectoryConflicts.Count != newDirectoryConflicts.Count)
        return true;

      bool isConflictChanged = false;

      foreach (DirectoryConflict newConflict in newDirectoryConflicts)
      {
        isConflictChanged = false;

        foreach (DirectoryConflict oldConflict in oldDirectoryConflicts)
        {
          if (newConflict.Equals(oldConflict))
          {
            if (IsConflicChanged(newConflict, oldConflict))
              return true;

            isConflictChanged = true;
            break;
          }
        }

        if (!isConflictChanged)
          return true;
      }

      return false;
    }

    static bool IsConflicChanged(
        DirectoryConflict newConflict,
        DirectoryConflict oldConflict)
    {
      if (IsDifferenceChanged(newConflict.SrcDiff, oldConflict.SrcDiff))
        return true;

      return IsDifferenceChanged(newConflict.DstDiff, oldConflict.DstDiff);
    }

    /// <summary>
    /// Both null counts as unchanged and one null as changed. After that, status and path are
    /// compared, plus the source path of moves and the target of xlink changes.
    /// </summary>
    static bool IsDifferenceChanged(Difference newDiff, Difference oldDiff)
    {
      if (newDiff == null)
        return oldDiff != null;

      if (oldDiff == null)
        return true;

      if (newDiff.Status != oldDiff.Status)
        return true;

      if (newDiff.Path != oldDiff.Path)
        return true;

      if (newDiff.Status == Difference.DiffNodeStatus.Moved)
      {
        DiffMoved oldMovedDiff = oldDiff as DiffMoved;
        DiffMoved newMovedDiff = newDiff as DiffMoved;

        if (newMovedDiff != null)
        {
          if (oldMovedDiff == null)
            return true;

          if (newMovedDiff.SrcPath != oldMovedDiff.SrcPath)
            return true;
        }
      }

      if (newDiff is DiffXlinkChanged)
      {
        DiffXlinkChanged oldXlinkChanged = oldDiff as DiffXlinkChanged;
        DiffXlinkChanged newXlinkChanged = newDiff as DiffXlinkChanged;

        if (newXlinkChanged != null)
        {
          if (oldXlinkChanged == null)
            return true;

          if (!DiffTree.IsSameXlinkTarget(
              newXlinkChanged.Xlink, oldXlinkChanged.Xlink))
            return true;
        }
      }

      return false;
    }

    /// <summary>
    /// Applies the ordered changes to the destination tree first, then the intermediate file
    /// conflicts.
    /// </summary>
    static void ApplyOperations(
        MergeIntermediateDestinationTreeBuilder builder,
        TreeNode dstTree,
        MergeTreeResult resultConflicts)
    {
      List<Difference> changes = GetChangesToApply(dstTree, resultConflicts);

      builder.ApplyChanges(dstTree, changes);

      builder.ApplyIntermediateFileConflicts(dstTree, resultConflicts.FileConflicts);
    }

    /// <summary>
    /// Builds a recursive merge source for the two changesets, with ancestorCsetId -1 and no
    /// pending merge links or workspace changes, and returns its common ancestors.
    /// </summary>
    long[] GetCommonAncestor(
        uint orgId,
        RepositoryInfo repInfo,
        long cset0,
        long cset1,
        Guid trId)
    {
      MergeSource source = new MergeSource();
      source.repInfo = repInfo;
      source.mergeOptions = MergeOptions.Recursive | MergeOptions.Merge;
      source.srcCsetId = cset0;
      source.dstCsetId = cset1;
      source.ancestorCsetId = -1;
      source.pendingMergeLinks = null;
      source.wkChanges = null;

      List<long> recursiveAncestor = mCalcConn.CalculateCommonAncestors(
          source,
          trId);

      return recursiveAncestor.ToArray();
    }

    /// <summary>
    /// Starts with the operations sorted by TreeDependenciesChecker against the result tree. It
    /// then appends, unsorted, source diffs of files changed only on source, file system protection
    /// diffs, and changed source diffs of copy-merge writable xlink conflicts.
    /// </summary>
    static List<Difference> GetChangesToApply(
        TreeNode resultTree,
        MergeTreeResult resultConflicts)
    {
      TreeDependenciesChecker depChecker = new TreeDependenciesChecker(resultTree);

      List<Difference> changesToApply =
          depChecker.GetSortedOperations(resultConflicts);

      foreach (FileConflict conflict in resultConflicts.FilesModifiedOnSource)
        changesToApply.Add(conflict.SrcDiff);

      foreach (Difference diff in resultConflicts.FSProtectionsToApply)
        changesToApply.Add(diff);

      foreach (WritableXlinkConflict conflict in resultConflicts.WritableXlinkConflicts)
      {
        if (!conflict.IsCopyMerge)
          continue;

        // An unchanged copy-merge xlink has nothing to apply.
        if (conflict.SrcDiff.Status == Difference.DiffNodeStatus.Unchanged)
          continue;

        changesToApply.Add(conflict.SrcDiff);
      }

      return changesToApply;
    }

    static void AddUnsolvedDirectoryConflicts(
        IList directoryConflicts,
        IList unsolvedDirectoryConflicts)
    {
      foreach (DirectoryConflict conflict in directoryConflicts)
        if (!IsCopiedWritableXlinkConflict(conflict))
          unsolvedDirectoryConflicts.Add(conflict);
    }

    static bool IsCopiedWritableXlinkConflict(DirectoryConflict conflict)
    {
      if (!(conflict is WritableXlinkConflict))
        return false;

      return ((WritableXlinkConflict)conflict).IsCopyMerge;
    }

    /// <summary>
    /// Replaces each entry in place, so the same array later holds IntermediateFileConflict
    /// objects, which UpdateInermediateFileConflicts iterates as that type.
    /// </summary>
    static void UpgradeFileConflictsToIntermediateFileConflicts(
        MergeConflictArray fileConflicts)
    {
      for (int i = 0; i <= fileConflicts.Count - 1; i++)
      {
        FileConflict fileConflict = fileConflicts[i] as FileConflict;

        fileConflicts[i] = new IntermediateFileConflict(fileConflict);
      }
    }

    /// <summary>
    /// Links each conflict to the first stored intermediate conflict with the same source item id.
    /// Nothing happens until an intermediate merge has stored one.
    /// </summary>
    void ProcessFileConflicts(MergeTreeResult resultConflicts)
    {
      if (mIntermediateFileConflicts.Count == 0)
        return;

      foreach (FileConflict c in resultConflicts.FileConflicts)
      {
        foreach (FileConflict ic in mIntermediateFileConflicts)
        {
          if (c.Src.ItemId.Equals(ic.Src.ItemId))
          {
            c.SetComposedConflict(ic);

            break;
          }
        }
      }
    }

    /// <summary>
    /// Example: 10 and 20 give ' 10. 20.', then ' 10, 20.', then ' 10, 20 '.
    /// </summary>
    static string GetAncestorsList(IList<long> commonAncestors)
    {
      StringBuilder buf = new StringBuilder();

      foreach (long commonAnc in commonAncestors)
        buf.AppendFormat(" {0}.", commonAnc);

      string result = buf.ToString().Replace(". ", ", ");
      return result.Replace(".", " ");
    }

    /// <summary>
    /// Needs a built virtual tree. Throws ITEM_NOT_FOUND_ON_VIRTUAL_ANCESTOR when there is none, or
    /// when the item has no path or no node in it.
    /// </summary>
    ItemVirtualTreeInfo GetVirtualTreeForItem(long itemId)
    {
      if (mNodeFinder == null)
        throw new CmException("ITEM_NOT_FOUND_ON_VIRTUAL_ANCESTOR", itemId);

      string itemPath = mNodeFinder.GetItemPath(itemId);

      if (itemPath == null)
        throw new CmException("ITEM_NOT_FOUND_ON_VIRTUAL_ANCESTOR", itemId);

      List<long> parentOids = mNodeFinder.GetRelativeParents(itemPath, itemId);

      TreeNode virtualNode = mNodeFinder.GetNodeForPath(itemPath);

      if (virtualNode == null)
        throw new CmException("ITEM_NOT_FOUND_ON_VIRTUAL_ANCESTOR", itemId);

      return new ItemVirtualTreeInfo(virtualNode, itemPath, parentOids);
    }

    void UpdateInermediateFileConflicts(
        MergeConflictArray newIntermediateFileConflicts)
    {
      foreach (IntermediateFileConflict ic in newIntermediateFileConflicts)
        UpdateIntermediateFileConflict(ic);
    }

    /// <summary>
    /// Replaces the stored conflict with the same source item id, or appends if none matches, so
    /// this method keeps only the latest intermediate conflict per item.
    /// </summary>
    void UpdateIntermediateFileConflict(IntermediateFileConflict conflict)
    {
      for (int i = 0; i < mIntermediateFileConflicts.Count; i++)
      {
        FileConflict c = mIntermediateFileConflicts[i];

        if (conflict.Src.ItemId.Equals(c.Src.ItemId))
        {
          mIntermediateFileConflicts[i] = conflict;

          return;
        }
      }

      mIntermediateFileConflicts.Add(conflict);
    }

    /// <summary>
    /// Current virtual ancestor tree and its finder, set together and overwritten by each build, so
    /// the resolver holds state between calls.
    /// </summary>
    TreeNode mVirtualAncestorTree;
    TreeNodeFinder mNodeFinder;

    private CalculateConnections mCalcConn;

    private readonly HashAlgorithmType mHashAlgorithmType;

    /// <summary>
    /// Collects intermediate file conflicts across every intermediate merge run on this instance.
    /// </summary>
    protected List<FileConflict> mIntermediateFileConflicts =
        new List<FileConflict>();
  }
}
