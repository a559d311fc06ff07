namespace Codice.CM.SemanticMerge
{
    /// <summary>
    /// Parses through the C++ parser (cdtparser.jar), run by a JVM,
    /// an outside process this program doesn't hold.
    /// </summary>
    public class CDTSyntaxTreeBuilder : BaseExternalParser
    {
        public CDTSyntaxTreeBuilder(bool isParserLogEnabled) :
            base(new JParserRunner("cdtparser.jar"), isParserLogEnabled)
        {
        }
    }
}
