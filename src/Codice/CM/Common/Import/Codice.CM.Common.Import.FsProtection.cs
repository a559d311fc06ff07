/*
 * Holds integer constants for file protection kinds, one per name; the class has no state and no
 * methods.
 */
namespace Codice.CM.Common.Import
{
    public static class FsProtection
    {
        public const int EXECUTABLE_FILE = 33133;
        public const int NON_EXECUTABLE_FILE = 33060;
        public const int NON_EXECUTABLE_GROUP_WRITABLE_FILE = 33204;
        public const int SYMLINK = 40960;
        public const int LINK = 57344;
    }
}
