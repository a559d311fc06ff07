/*
 * Counters of objects, branches, changesets, revisions and large files for one repository.
 */
namespace Codice.CM.Data
{
    public class RepositoryUsageStats
    {
        public uint ObjectsCount;
        public uint BranchesCount;
        public uint ChangesetsCount;
        public uint RevisionsCount;
        public uint FilesOver100MBCount;
    }
}
