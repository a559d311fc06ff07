/*
 * Mode strings written into Git tree entries. The reduced directory form drops the leading zero,
 * as Git writes directory modes inside tree objects.
 */
namespace Codice.Foreign
{
    public class GitFsProtections
    {
        public const string DIRECTORY = "040000";
        public const string NON_EXECUTABLE_FILE = "100644";
        public const string EXECUTABLE_FILE = "100755";
        public const string SYMLINK = "120000";
        public const string LINK = "160000";
        public const string NON_EXECUTABLE_GROUP_WRITABLE_FILE = "100664";

        internal const string DIRECTORY_REDUCED = "40000";
    }
}
