namespace DatalayerFs.Serializers
{
    /// <summary>
    /// The content of an info file (of the repositories of an organization, or of one
    /// repository): the database version, the owner SEID id, free data and the licence data.
    /// </summary>
    internal class InfoData
    {
        internal int DbVersion;
        // Seid 0 is EVERYBODY, the first seid that CreateRepositoriesData writes with all
        // permissions: the owner of a new repository server.
        internal int OwnerId = 0;
        internal string Data = string.Empty;
        internal string License = string.Empty;

        internal InfoData(int dbVersion)
        {
            DbVersion = dbVersion;
        }
    }
}
