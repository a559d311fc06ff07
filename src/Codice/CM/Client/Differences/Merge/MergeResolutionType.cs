namespace Codice.CM.Client.Differences.Merge
{
    /// <summary>
    /// How the merge tool resolves: Forced resolves every automatic conflict without asking.
    /// </summary>
    public enum MergeResolutionType
    {
        Normal,
        Forced
    }
}
