namespace Codice.CM.Common.Tree
{
    /// <summary>
    ///  It works with the workspace data and it is needed to move the items inside
    ///  the BaseWorkspaceTables.
    ///  <para>
    ///  In C plastic you can find this class inside Codice.WRepository.AppCore project. It is
    ///  like a driver that allows you to read and write the workspace BaseWorkspaceTables data.
    ///  </para>
    /// </summary>
    public interface IMoveWorkspaceNode
    {
        /// <summary>
        /// Both arguments are cm paths; the node at cmSrcPath is moved to cmDstPath.
        /// </summary>
        void Move(
            string cmSrcPath,
            string cmDstPath);
    }
}
