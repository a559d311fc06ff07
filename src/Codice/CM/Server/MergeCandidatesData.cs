/*
 * Mutable holder for three untyped lists; it neither creates them nor checks element types, so
 * each stays null until assigned.
 */
using System.Collections;

namespace Codice.CM.Server
{
  public class MergeCandidatesData
  {
    public IList Candidates
    {
      get { return mCandidates; }
      set { mCandidates = value; }
    }

    public IList Ancestors
    {
      get { return mAncestors; }
      set { mAncestors = value; }
    }

    public IList Children
    {
      get { return mChildren; }
      set { mChildren = value; }
    }

    IList mCandidates;
    IList mAncestors;
    IList mChildren;
  }
}
