namespace Codice.CM.Client.Differences.Merge
{
    /// <summary>
    /// Contributor a resolved line comes from.
    /// </summary>
    public enum LineOriginTypes
    {
        FromSource,
        FromDestination
    }
}
