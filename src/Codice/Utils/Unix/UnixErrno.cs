using System.Runtime.InteropServices;

namespace Codice.Utils.Unix
{
    /// <summary>
    /// Text for the errno values that native calls report.
    /// </summary>
    public static class UnixErrno
    {
        public static string GetDescription(int errno)
        {
            return Marshal.GetPInvokeErrorMessage(errno);
        }
    }
}
