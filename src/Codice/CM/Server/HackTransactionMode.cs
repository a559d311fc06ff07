/*
 * Process-wide flag that starts off; Activate turns it on, and nothing here turns it off again.
 */
namespace Codice.CM.Server
{
    public static class HackTransactionMode
    {
        public static void Activate()
        {
            mbHackTransactionValues = true;
        }

        public static bool Active()
        {
            return mbHackTransactionValues;
        }

        static bool mbHackTransactionValues;
    }
}
