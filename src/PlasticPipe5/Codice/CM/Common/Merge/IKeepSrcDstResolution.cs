namespace PlasticPipe5.Codice.CM.Common.Merge
{
    /// <summary>
    /// Interface to mark the objet with the possible solutions to a merge
    /// conflict "keep source" or "keep destination".
    /// </summary>
    public interface IKeepSrcDstResolution
    {
        /// <summary>
        /// Describe the action to do in the server if the users selects
        /// "keep source".
        /// </summary>
        void KeepSource();

        /// <summary>
        /// Describe the action to do in the server if the users selects
        /// "keep destination".
        /// </summary>
        void KeepDestination();
    }
}
