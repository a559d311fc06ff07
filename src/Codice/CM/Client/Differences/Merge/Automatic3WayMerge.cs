/*
 * Performs a non-interactive three-way text merge of the base, source and destination files. It
 * builds a MergeToolInfo for the three files and the result path, and builds a MergeInfo from it.
 * The merged file is written only when no conflict needs manual resolution. It returns true after
 * writing the result, and false without writing anything when any non-automatic conflict remains.
 */
using System.Text;

namespace Codice.CM.Client.Differences.Merge
{
  public static class Automatic3WayMerge
  {
    public static bool Merge(
      string basePath,
      string srcPath,
      string dstPath,
      string resultPath,
      ComparisonMethodTypes comparisonMethod)
    {
      MergeToolInfo toolInfo = BuildTxtMergeToolInfo(
        basePath, srcPath, dstPath,
        resultPath, comparisonMethod);

      MergeInfo info = new MergeInfo(toolInfo);

      // A null conflict collection counts as no conflicts, so the result is still generated from
      // the contributors.
      if (info.Conflicts != null)
      {
        if (info.Conflicts.NumNotAutomaticConflicts > 0)
        {
          return false;
        }
      }

      AutomaticMergeResultGenerator.GenerateResultFile(
        info.BaseFile, info.SrcFile, info.DstFile,
        info.Conflicts, toolInfo.ResultFile,
        toolInfo.ResultEncoding);

      return true;
    }

    static MergeToolInfo BuildTxtMergeToolInfo(
      string basePath,
      string srcPath,
      string dstPath,
      string resultPath,
      ComparisonMethodTypes comparisonMethod)
    {
      MergeToolInfo result = new MergeToolInfo();

      // No default encoding is given, so each contributor's encoding comes from
      // GetContributorEncoding using only its path.
      result.Base = BuildTxtFileInfo(basePath, null);
      result.Left = BuildTxtFileInfo(srcPath, null);
      result.Right = BuildTxtFileInfo(dstPath, null);
      result.Automatic = true;
      result.ComparisonMethod = comparisonMethod;
      result.MergeResolutionType = MergeResolutionType.Forced;

      result.ResultFile = resultPath;
      // The result encoding is derived from all three contributor encodings, so it must be
      // computed after Base, Left and Right are set.
      result.ResultEncoding = MergeEncodingCalculator.CalculateResultEncoding(
        result.Base.Encoding, result.Left.Encoding, result.Right.Encoding);

      return result;
    }

    static MergeFileInfo BuildTxtFileInfo(string path, Encoding defaultEncoding)
    {
      MergeFileInfo result = new MergeFileInfo();
      result.FileName = path;

      result.Encoding = MergeEncodingCalculator.GetContributorEncoding(
        path, defaultEncoding);

      return result;
    }
  }
}
