namespace Codice.CM.SemanticMerge
{
    /// <summary>
    /// Compares the children of a pair matched by name, content or by hand, honouring the
    /// manual matches.
    /// </summary>
    internal class TextDiffNode : DiffNode
    {
        internal TextDiffNode(
            ManualMatches manualMatches,
            DeclarationModificationMeasurer declarationModificationMeasurer) :
            base(manualMatches, declarationModificationMeasurer)
        {
        }
    }
}
