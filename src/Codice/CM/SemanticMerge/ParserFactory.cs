/*
 * Creates a new parser for each call from a Language value: Roslyn builders for C# and VB, and
 * dedicated builders for Java, C, C++, PHP and external languages. Any other value, Unknown
 * included, gives null.
 */
using Codice.Tree;

namespace Codice.CM.SemanticMerge
{
    public static class ParserFactory
    {
        public static IParser GetParser(Language language, bool isParserLogEnabled)
        {
            switch (language)
            {
                case Language.CSharp:
                    return new RoslynSyntaxTreeBuilderCS();
                case Language.VB:
                    return new RoslynSyntaxTreeBuilderVB();
                case Language.Java:
                    return new JDTSyntaxTreeBuilder();
                case Language.C:
                    return new CParserSyntaxTreeBuilder();
                case Language.External:
                    // Only the external, C++ and PHP builders take the logging flag.
                    return new ExternalSyntaxTreeBuilder(isParserLogEnabled);
                case Language.CPlusPlus:
                    return new CDTSyntaxTreeBuilder(isParserLogEnabled);
                case Language.PHP:
                    return new PHPSyntaxTreeBuilder(isParserLogEnabled);

                default:
                    return null;
            }
        }
    }
}
