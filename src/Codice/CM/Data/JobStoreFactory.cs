/*
 * Returns the job store from the filesystem data layer, with no configuration checks.
 */
namespace Codice.CM.Data
{
    public static class JobStoreFactory
    {
        public static IJobStore Get()
        {
            return Datalayer.Fs().GetJobStore();
        }
    }
}
