namespace Codice.CM.Server.Devops
{
    /// <summary>
    /// Saves the report of a merge that a mergebot made.
    /// </summary>
    public interface IReportMerge
    {
        void Report(string mergebotName, MergeReport mergeReport);
    }
}
