namespace Codice.CM.Common.Tree
{
    /// <summary>
    ///  It works with the workspace data and it is needed to update the xlink on a specific point inside
    ///  the BaseWorkspaceTables.
    ///  <para>
    ///  In C plastic you can find this class inside Codice.WRepository.AppCore project. It is like a driver that allows you
    ///  to read and write the workspace BaseWorkspaceTables data.
    ///  </para>
    /// </summary>
    public interface IUpdateWorkspaceXlink
    {
        /// <summary>
        /// Keyed by cm path, the same key IGetWorkspaceXlink.ForCmPath reads by.
        /// </summary>
        void Update(
            string cmPath,
            Xlink xlink);
    }
}
