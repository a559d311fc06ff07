/*
 * Holds three uint counts for a repository; a default instance has every count at zero, and only
 * code in the same assembly can set them.
 */
namespace Codice.CM.Server.Usage
{
    public struct RespositoryUsageOverrides
    {
        internal uint BranchesCount;
        internal uint ChangesetsCount;
        internal uint FilesOver100MBCount;
    }
}
