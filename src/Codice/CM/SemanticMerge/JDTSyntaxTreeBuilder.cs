namespace Codice.CM.SemanticMerge
{
    /// <summary>
    /// Parses through the Java parser (jparser.jar), run by a JVM,
    /// an outside process this program doesn't hold.
    /// </summary>
    public class JDTSyntaxTreeBuilder : BaseExternalParser
    {
        public JDTSyntaxTreeBuilder() :
            base(new JParserRunner("jparser.jar"), false)
        {
        }
    }
}
