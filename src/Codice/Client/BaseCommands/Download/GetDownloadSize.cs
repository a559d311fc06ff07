/*
 * Sums the Size of every DownloadFileInfo in the array; an empty array gives 0.
 */
namespace Codice.Client.BaseCommands.Download
{
    internal static class GetDownloadSize
    {
        internal static long FromFiles(DownloadFileInfo[] infos)
        {
            long result = 0;

            foreach (DownloadFileInfo fileInfo in infos)
            {
                result += fileInfo.Size;
            }

            return result;
        }
    }
}
