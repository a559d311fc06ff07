namespace DatalayerFs.Serializers
{
    /// <summary>
    /// The content of an info file (of the repositories of an organization, or of one
    /// repository): the database version, the owner SEID id, free data and the licence data.
    /// </summary>
    internal class InfoData
    {
        internal int DbVersion;
        internal int OwnerId = -1;
        internal string Data = string.Empty;
        internal string License = string.Empty;

        internal InfoData(int dbVersion)
        {
            DbVersion = dbVersion;
        }
    }
}
