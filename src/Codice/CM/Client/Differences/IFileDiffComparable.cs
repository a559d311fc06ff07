namespace Codice.CM.Client.Differences
{
    /// <summary>
    /// A whole file loaded for comparison: its size in bytes decides whether it is worth keeping
    /// in a cache or diffing at all.
    /// </summary>
    public interface IFileDiffComparable : IDiffComparable
    {
        int Size { get; }

        void Cancel();
    }
}
