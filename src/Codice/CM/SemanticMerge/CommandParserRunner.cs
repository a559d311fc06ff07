namespace Codice.CM.SemanticMerge
{
    /// <summary>
    /// Runs the parser command a line of externalparsers.conf names, with its arguments.
    /// </summary>
    public class CommandParserRunner : ExternalParserRunner
    {
        protected override string GetCmd(ParserRunnerInfo runnerInfo)
        {
            return runnerInfo.ParserPath;
        }

        protected override string GetParserCmd(ParserRunnerInfo runnerInfo)
        {
            return runnerInfo.Arguments ?? string.Empty;
        }
    }
}
