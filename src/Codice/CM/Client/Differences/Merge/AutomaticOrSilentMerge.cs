/*
 * Decides whether a merge can finish without user interaction. It always writes the merge info to
 * the configured output first, then generates the result file when the tool is in automatic mode
 * and no non-automatic conflicts remain.
 */
namespace Codice.CM.Client.Differences.Merge
{
  public static class AutomaticOrSilentMerge
  {
    public static bool Handle(MergeToolInfo toolInfo, MergeInfo mergeInfo)
    {
      PrintMergeInfo.ToFile(toolInfo.MergeInfoOutput, mergeInfo);

      if (IsAutomaticResult(toolInfo, mergeInfo))
      {
        AutomaticMergeResultGenerator.GenerateResultFile(
          mergeInfo.BaseFile, mergeInfo.SrcFile, mergeInfo.DstFile,
          mergeInfo.Conflicts,
          toolInfo.ResultFile, toolInfo.ResultEncoding);

        return true;
      }

      // Otherwise no result is written here, and the outcome is just the silent-mode flag.
      return toolInfo.SilentMode;
    }

    static bool IsAutomaticResult(MergeToolInfo info, MergeInfo mergeInfo)
    {
      if (!info.Automatic)
        return false;

      if (mergeInfo.Conflicts != null)
      {
        return mergeInfo.Conflicts.NumNotAutomaticConflicts == 0;
      }
      return true;
    }
  }
}
