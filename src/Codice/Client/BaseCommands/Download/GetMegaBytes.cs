/*
 * Converts a byte count to megabytes by dividing by 1024 twice; 1,572,864 bytes gives 1.5.
 */
namespace Codice.Client.BaseCommands.Download
{
    public class GetMegaBytes
    {
        public static float FromBytes(long bytes)
        {
            if (bytes == 0)
            {
                return 0;
            }

            return bytes / (float)1024 / (float)1024;
        }
    }
}
