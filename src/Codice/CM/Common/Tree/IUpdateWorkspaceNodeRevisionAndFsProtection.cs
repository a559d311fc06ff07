namespace Codice.CM.Common.Tree
{
    /// <summary>
    /// It works with the workspace data and it is needed to update the revision id of an item inside
    ///  the BaseWorkspaceTables
    /// <para>
    /// In C plastic you can find this class inside Codice.WRepository.AppCore project. It is
    /// like a driver that allows you to read and write the workspace BaseWorkspaceTables data.
    /// </para>
    /// </summary>
    public interface IUpdateWorkspaceNodeRevisionAndFsProtection
    {
        /// <summary>
        /// Revision and fs protection are written in one call, so callers pass both even when only
        /// one changes.
        /// </summary>
        void Update(
            string cmPath,
            RevisionInfo revInfo, int fsProtection);
    }
}
