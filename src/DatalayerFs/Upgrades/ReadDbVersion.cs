using DatalayerFs.Serializers;

namespace DatalayerFs.Upgrades
{
    /// <summary>
    /// The database version that an info file (repositories or repository info) holds; a file
    /// with no info yet reads as version 0.
    /// </summary>
    internal static class ReadDbVersion
    {
        internal static int FromInfoFile(LockedStorageFile infoFile)
        {
            return InfoFileSerializer.Read(infoFile).DbVersion;
        }
    }
}
