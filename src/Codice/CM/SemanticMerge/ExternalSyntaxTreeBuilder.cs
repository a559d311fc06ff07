namespace Codice.CM.SemanticMerge
{
    /// <summary>
    /// Parses through the parser command a line of externalparsers.conf names,
    /// an outside process this program doesn't hold.
    /// </summary>
    public class ExternalSyntaxTreeBuilder : BaseExternalParser
    {
        public ExternalSyntaxTreeBuilder(bool isParserLogEnabled) :
            base(new CommandParserRunner(), isParserLogEnabled)
        {
        }
    }
}
