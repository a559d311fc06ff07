using Codice.Tree;

namespace Codice.CM.SemanticMerge
{
    /// <summary>
    /// Reads the content of a file into its semantic tree: a FileDeclaration root whose children
    /// are the file's declarations. Declaration offsets are positions in that content.
    /// </summary>
    public interface IParser
    {
        TreeNode Parse(string fileName, string content);
    }
}
