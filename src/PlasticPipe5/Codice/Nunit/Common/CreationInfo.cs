/*
 * Parameters for creating an item: whether it is a file, a branch id and a protection value; the
 * shorter constructors chain to the three-argument one.
 */
using PlasticPipe5.Codice.CM.Common;
using PlasticPipe5.Codice.CM.Common.Replication;

namespace PlasticPipe5.Codice.Nunit.Common
{
    public class CreationInfo
    {
        public bool IsFile;
        public long BranchId;
        public int ItemFSProtection;

        public CreationInfo(bool bIsFile) :
            this(bIsFile, -1, 4L)
        {
        }

        public CreationInfo(bool bIsFile, int itemFsProtection) :
            this(bIsFile, itemFsProtection, 4L)
        {
        }

        /// <summary>
        /// An int argument picks the overload above: new CreationInfo(true, 5) sets
        /// ItemFSProtection to 5, while 5L sets BranchId.
        /// </summary>
        public CreationInfo(bool bIsFile, long brId) :
            this(bIsFile, -1, brId)
        {
        }

        public CreationInfo(bool bIsFile, int itemFsProtection, long brId)
        {
            BranchId = brId;
            ItemFSProtection = itemFsProtection;
            IsFile = bIsFile;
        }
    }
}
