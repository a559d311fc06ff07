namespace PlasticPipe5.Codice.CM.Common.Merge
{
    /// <summary>
    /// Interface to mark the object with the possible solution to a merge conflict
    /// "rename destination".
    /// </summary>
    public interface IRenameResolution
    {
        /// <summary>
        /// Describes the action to do in the server if the user selects 
        /// "rename destination".
        /// </summary>
        /// <param name="newName"></param>
        void RenameDestination( string newName );
    }
}
