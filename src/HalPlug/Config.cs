/*
 * Holds the plugin settings as public fields filled from JSON by ParseConfig, which requires every
 * field except HalClientExe and UseServerNetCore to be non-empty or non-zero.
 */
namespace HalPlug
{
   public class Config
   {
        public string HalClientExe;
        public string HalServerExe;

        public string HalServer; 
        public int CheckConnectionMaxRetries;
        public int CheckConnectionRetryWaitMilliseconds;
        public string LoggerUrl;
        public int MaxTestsFailuresThreshold;
        public int DefaultHardRetriesForTaskTests;
        public int DefaultHardRetriesForReleaseTests;
        public int MinFreeSpaceRequiredAuxFolderMegaBytes;
        public int MinFreeSpaceRequiredServerReleaseFolderMegaBytes;
        /// <summary>
        /// Not checked by ParseConfig, so it stays false when the JSON leaves it out.
        /// </summary>
        public bool UseServerNetCore; 
        public string PlasticCliExe;
    }
}
