/*
 * Gives three intervals, all in the milliseconds unit that the user-reload value is converted to:
 * a fixed thread-sleep period, a fixed cleanup period and a user-reload period read from server
 * configuration. While HackTransactionMode is active they become 2000, 2000 and 4000 instead.
 */
namespace Codice.CM.Server
{
    public static class ActivityFrequencies
    {
        public static int GetThreadSleepTime()
        {
            if (HackTransactionMode.Active())
                return SHORT_TESTING_TIME;

            return THREAD_SLEEP_TIME;
        }

        public static int GetCleanupFrequency()
        {
            if (HackTransactionMode.Active())
                return SHORT_TESTING_TIME;

            return CLEANUP_FREQUENCY;
        }

        public static int GetLoadUsersFrequency()
        {
            if (HackTransactionMode.Active())
                return SERVER_CONF_FREQUENCY;

            // The cast to int drops any fractional milliseconds of the configured TimeSpan.
            return (int)ServerConf.Get().GetUserReloadFrequencyTimeSpan().TotalMilliseconds;
        }

        const int THREAD_SLEEP_TIME = 30000;
        const int CLEANUP_FREQUENCY = 60000;
        const int SHORT_TESTING_TIME = 2000;
        const int SERVER_CONF_FREQUENCY = 4000;
    }
}
