namespace Codice.CM.SemanticMerge
{
    /// <summary>
    /// Parses through the PHP parser (phpparser.jar), run by a JVM,
    /// an outside process this program doesn't hold.
    /// </summary>
    public class PHPSyntaxTreeBuilder : BaseExternalParser
    {
        public PHPSyntaxTreeBuilder(bool isParserLogEnabled) :
            base(new JParserRunner("phpparser.jar"), isParserLogEnabled)
        {
        }
    }
}
