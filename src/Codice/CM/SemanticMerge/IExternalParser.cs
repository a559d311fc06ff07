namespace Codice.CM.SemanticMerge
{
    /// <summary>
    /// A parser that runs as a process of its own: it is started before the first parse and
    /// ended when no longer needed.
    /// </summary>
    public interface IExternalParser : IParser
    {
        void InitRunner(ParserRunnerInfo runnerInfo);

        void EndRunner();
    }
}
