/*
 * Turns an integer protection value into a mode string: "120000" for symlinks, and otherwise
 * "100755" or "100644" depending on IsExecutable. For example, 420 (0x1A4) has none of the bits
 * 0x40, 0x08 or 0x01 set, so it yields "100644".
 */
namespace Codice.Client.BaseCommands.Import
{
    internal class FSProtectionConverter
    {
        internal static string GetOctalStringFromDecimalValue(
            int fsprot, bool bIsSymlink)
        {
            if (bIsSymlink)
                return "120000";

            return IsExecutable(fsprot) ?
                "100755" :
                "100644";
        }

        internal static bool IsExecutable(int fsprot)
        {
            // A value of -1 returns false before any bit is tested.
            if (fsprot == -1)
                return false;

            return IsSet(fsprot, 0x40) || IsSet(fsprot, 0x08) || IsSet(fsprot, 0x01);
        }

        internal static bool IsGroupWritable(int fsprot)
        {
            return fsprot == 33204;
        }

        internal static bool IsLink(int fsprot)
        {
            return fsprot == 57344;
        }

        private static bool IsSet(int val, int valToCheck)
        {
            return (val & valToCheck) == valToCheck;
        }
    }
}
