using Codice.Tree;

namespace Codice.CM.SemanticMerge
{
    /// <summary>
    /// Gives the text of a declaration as it is compared: a language may leave out what doesn't
    /// change the meaning (a trailing separator, the order of modifiers...).
    /// </summary>
    public interface IFormatter
    {
        string Format(Declaration declaration, string text);
    }
}
