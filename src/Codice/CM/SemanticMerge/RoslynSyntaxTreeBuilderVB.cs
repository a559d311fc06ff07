using System;

using Codice.Tree;

namespace Codice.CM.SemanticMerge
{
    /// <summary>
    /// Visual Basic parsing needs Roslyn's Visual Basic package, which the build doesn't
    /// reference: a parse fails, and the callers merge and diff the file as text.
    /// </summary>
    public class RoslynSyntaxTreeBuilderVB : IParser
    {
        public TreeNode Parse(string fileName, string content)
        {
            throw new NotSupportedException(
                "Visual Basic files can't be parsed: Microsoft.CodeAnalysis.VisualBasic is not available.");
        }
    }
}
