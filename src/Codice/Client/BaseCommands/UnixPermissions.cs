/*
 * GetItemFSProtection clears from prot every bit that is set in 146. For example, 420 becomes 292
 * because its 128 bit is removed.
 */
using Codice.Utils;
using Codice.Utils.Unix;

namespace Codice.Client.BaseCommands
{
    class UnixPermissions
    {
        const int UNIX_WRITABLE_PERMISSIONS = 146;

        public static int GetItemFSProtection(int prot) {
            int negative = ~UNIX_WRITABLE_PERMISSIONS; // ~146

            return prot & negative;
        }

        public static int GetPermissionS_IWUSR()
        {
            return 128;
        }
    };
}
