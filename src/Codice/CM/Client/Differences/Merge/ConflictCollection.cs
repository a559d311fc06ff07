/*
 * Holds a file's merge conflicts along with a count of how many are not automatic.
 */
using System.Collections;

namespace Codice.CM.Client.Differences.Merge
{
  public class ConflictCollection
  {
    public ArrayList Conflicts;
    public int NumNotAutomaticConflicts;

    public ConflictCollection()
    {
      Conflicts = new ArrayList();
      NumNotAutomaticConflicts = 0;
    }
  }
}
