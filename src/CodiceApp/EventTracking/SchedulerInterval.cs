/*
 * Chooses the scheduler wait in milliseconds: 900000 (15 minutes) when a login exists and 30000
 * (30 seconds) when it does not.
 */
namespace CodiceApp.EventTracking
{
    public static class SchedulerInterval
    {
        const int LoginInterval = 15 * 60 * 1000;
        const int NoLoginInterval = 30 * 1000;

        public static int Get(bool existsLogin)
        {
            return existsLogin ? LoginInterval : NoLoginInterval;
        }
    }
}
