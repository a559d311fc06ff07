namespace Codice.CM.SemanticMerge
{
    /// <summary>
    /// Compares the children of a pair matched by Id, with no manual matches.
    /// </summary>
    internal class IdDiffNode : DiffNode
    {
        internal IdDiffNode() : base(null, null)
        {
        }
    }
}
