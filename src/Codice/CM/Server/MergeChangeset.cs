using System;

namespace Codice.CM.Server
{
  //WARNING. when modifying this class please check if is consistent with:
  //RepositorySupport/recognize/branchmapping.c
  //Better: do not touch
  [Serializable]
  public class MergeChangeset
  {
    /// <summary>
    /// Public fields and a parameterless constructor keep this a plain serializable record.
    /// </summary>
    public MergeChangeset() { }
    public long Id;
    public long CsetId;
    public long ParentId;
    public long BranchId;
    /// <summary>
    /// Unsigned ticks, unlike DateTime.Ticks, which is a long.
    /// </summary>
    public ulong UtcTicks;
  }
}
