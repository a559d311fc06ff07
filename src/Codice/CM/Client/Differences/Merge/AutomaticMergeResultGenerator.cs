/*
 * Writes the automatically merged text to a file by walking the conflicts in order. Base lines
 * between conflicts are copied unchanged, each conflict adds its merged lines taken from source
 * and destination, and any base lines after the last conflict are appended. Null contributors, an
 * empty path or any remaining non-automatic conflict raise an exception before anything is
 * written.
 */
using System;
using System.Text;

using Codice.CM.Client.Differences;

namespace Codice.CM.Client.Differences.Merge
{
  public static class AutomaticMergeResultGenerator
  {
    public static void GenerateResultFile(
      TextFile baseFile, TextFile srcFile, TextFile dstFile, ConflictCollection conflicts,
      string resultFilePath, Encoding resultEncoding)
    {
      if (baseFile == null || srcFile == null || dstFile == null)
      {
        throw new ArgumentNullException(string.Format("No contributors can be null."));
      }

      if (string.IsNullOrEmpty(resultFilePath))
      {
        throw new ArgumentException("The result file path cannot be empty.");
      }

      if (conflicts != null)
      {
        if (conflicts.NumNotAutomaticConflicts != 0)
          throw new Exception("Not automatic conflics have been found on automatic resolution");
      }

      TextFile resultFile = new TextFile(resultEncoding);

      GenerateResult(baseFile, srcFile, dstFile, conflicts, resultFile);

      resultFile.SaveAs(resultFilePath);
    }

    static void GenerateResult(
      TextFile baseFile, TextFile srcFile, TextFile dstFile,
      ConflictCollection conflicts, TextFile resultFile)
    {
      int previousPosition = 0;

      if (conflicts != null)
      {
        foreach (FileConflict conflict in conflicts.Conflicts)
        {
          int commonFileNumberLength = conflict.GetConflictPreviousPosition() - previousPosition;

          MergeResultLines.AddFileLines(resultFile, baseFile,
              previousPosition + 1, commonFileNumberLength);

          // Conflict types other than Automatic and Resolved add no lines of their own.
          switch (conflict.Type)
          {
            case FileConflictTypes.Automatic:
              {
                MergeResultLines.AddLinesInAutomaticConflict(resultFile, srcFile, dstFile, conflict);
                break;
              }
            case FileConflictTypes.Resolved:
              {
                MergeResultLines.AddLinesInResolvedConflict(resultFile, srcFile, dstFile, conflict);
                break;
              }
          }

          previousPosition = conflict.EndPosition;
        }
      }

      int howManyFinalLines = baseFile.NumElements - previousPosition;

      if (howManyFinalLines == 0)
        return;

      MergeResultLines.AddFileLines(
        resultFile,
        baseFile,
        previousPosition + 1,
        howManyFinalLines);
    }
  }
}
