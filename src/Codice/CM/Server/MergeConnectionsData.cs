/*
 * Mutable holder for four untyped lists, one for changesets and three for link kinds. None is
 * initialized here, so each stays null until assigned, and element types are not enforced.
 */
using System.Collections;

namespace Codice.CM.Server
{
  public class MergeConnectionsData
  {
    public IList Changesets
    {
      get { return mChangesets; }
      set { mChangesets = value; }
    }

    public IList Links
    {
      get { return mLinks; }
      set { mLinks = value; }
    }

    public IList CherryPickLinks
    {
      get { return mCherryPickLinks; }
      set { mCherryPickLinks = value; }
    }

    public IList CherryPickSubtractiveLinks
    {
      get { return mCherryPickSubtractiveLinks; }
      set { mCherryPickSubtractiveLinks = value; }
    }

    IList mCherryPickLinks;
    IList mCherryPickSubtractiveLinks;
    IList mChangesets;
    IList mLinks;
  }
}
