namespace Codice.CM.Common.Tree
{
    /// <summary>
    ///  It works with the workspace data and it is needed to get the xlink on a specific point inside
    ///  the BaseWorkspaceTables.
    ///  <para>
    ///  In C plastic you can find this class inside Codice.WRepository.AppCore project. It is like a driver that allows you
    ///  to read and write the workspace BaseWorkspaceTables data.
    ///  </para>
    /// </summary>
    public interface IGetWorkspaceXlink
    {
        /// <summary>
        /// Lookup by cm path, on the same key IUpdateWorkspaceXlink.Update writes.
        /// </summary>
        Xlink ForCmPath(string cmPath);
    }
}
