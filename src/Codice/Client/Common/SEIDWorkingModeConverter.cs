/*
 * Maps a working-mode string to SEIDWorkingMode, ignoring case.
 */
using Codice.CM.Common;

namespace Codice.Client.Common
{
    public static class SEIDWorkingModeConverter
    {
        public static SEIDWorkingMode GetEnumWorkingMode(string mode)
        {
            try
            {
                return (SEIDWorkingMode)System.Enum.Parse(
                        typeof(SEIDWorkingMode), mode, true);
            }
            catch
            {
                return SEIDWorkingMode.NameWorkingMode;
            }
        }
    }
}
