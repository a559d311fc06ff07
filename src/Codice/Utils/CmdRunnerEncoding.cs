/*
 * Chooses the encoding for child process streams: the system default on Windows, otherwise UTF-8
 * without a byte-order mark.
 */
using System.Text;
namespace Codice.Utils
{
    public static class CmdRunnerEncoding
    {
        public static readonly Encoding Default = PlatformIdentifier.IsWindows() ?
            Encoding.Default : new System.Text.UTF8Encoding(false);
    }
}
