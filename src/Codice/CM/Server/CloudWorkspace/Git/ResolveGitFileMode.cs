using Codice.CM.Common;

namespace Codice.CM.Server.CloudWorkspace.Git
{
    /// <summary>
    /// Turns a git tree mode, parsed as the decimal number of its digits (100644, 100755,
    /// 120000), into the revision type and file-system protection of a checkin.
    /// </summary>
    internal static class ResolveGitFileMode
    {
        internal static EnumRevisionType ToRevisionType(int mode, string name)
        {
            if (mode == GIT_MODE_SYMLINK)
                return EnumRevisionType.enSymLink;

            // Git keeps no text/binary flag, so a blob is stored as binary, as a web checkin
            // with no given type is.
            return EnumRevisionType.enBinaryFile;
        }

        /// <summary>
        /// -1 (no protection) for everything but executables, which get 0755.
        /// </summary>
        internal static int ToItemFSProtection(int mode)
        {
            if (mode == GIT_MODE_EXECUTABLE)
                return EXECUTABLE_PROTECTION;

            return -1;
        }

        const int GIT_MODE_EXECUTABLE = 100755;
        const int GIT_MODE_SYMLINK = 120000;
        const int EXECUTABLE_PROTECTION = 493; // 0755
    }
}
