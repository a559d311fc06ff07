namespace Codice.CM.Server
{
    // PAST stands for Performance and Scalability Tests.
    //
    // It is used to override some limitations in command handlers
    // in PAST tasks.
    //
    public static class PastMode
    {
        /// <summary>
        /// Process-wide static flag; every caller of Activated sees the last value set by Activate
        /// or Deactivate.
        /// </summary>
        public static void Activate()
        {
            mbPastMode = true;
        }

        public static void Deactivate()
        {
            mbPastMode = false;
        }

        public static bool Activated()
        {
            return mbPastMode;
        }

        static bool mbPastMode;
    }
}
