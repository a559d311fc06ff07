/*
 * Returns the job query from the filesystem data layer, with no configuration checks.
 */
namespace Codice.CM.Data
{
    public static class JobQueryFactory
    {
        public static IJobQuery Get()
        {
            return Datalayer.Fs().GetJobQuery();
        }
    }
}
