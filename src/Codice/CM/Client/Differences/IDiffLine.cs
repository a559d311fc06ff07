namespace Codice.CM.Client.Differences
{
    /// <summary>
    /// A line of a compared file that can keep the split of its words, computed once for the
    /// word diff of a block, until the block is done with it.
    /// </summary>
    public interface IDiffLine
    {
        string Content { get; }

        LineComparable GetPrecalculatedWords();

        void CachePrecalculatedWords(LineComparable lineByWords);

        void CleanPrecalculatedWords();
    }
}
