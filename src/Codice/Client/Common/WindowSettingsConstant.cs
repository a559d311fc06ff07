/*
 * String keys for stored window settings; LocationX and LocationY map to LEFT and TOP.
 */
namespace Codice.Client.Common
{
    public static class WindowSettingsConstant
    {
        public const string Maximized = "MAXIMIZED";
        public const string Width = "WIDTH";
        public const string Height = "HEIGHT";
        public const string LocationX = "LEFT";
        public const string LocationY = "TOP";
    }
}
