namespace Codice.CM.Common.Tree
{
    /// <summary>
    ///  It works with the workspace data and it is needed to remove items on a specific point inside
    ///  the BaseWorkspaceTables.
    ///  <para>
    ///  In C plastic you can find this class inside Codice.WRepository.AppCore project. It is like a driver that allows you
    ///  to read and write the workspace BaseWorkspaceTables data.
    ///  </para>
    /// </summary>
    public interface IRemoveWorkspaceNode
    {
        /// <summary>
        /// Keyed by cm path rather than by item id, unlike the partial checkin finders.
        /// </summary>
        void ForCmPath(string cmPath);
    }
}
