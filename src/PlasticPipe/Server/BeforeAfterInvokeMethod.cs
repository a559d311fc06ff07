/*
 * Stores two optional process-wide hooks, one run before and one after a method is invoked.
 * RunBefore and RunAfter do nothing when their hook is unset, and setting a hook replaces any
 * earlier one.
 */
namespace PlasticPipe.Server
{
    public static class BeforeAfterInvokeMethod
    {
        public delegate void RunMethodDelegate();

        public static void SetBeforeInvokeMethodDelegate(RunMethodDelegate before)
        {
            mBeforeInvokeMethod = before;
        }

        public static void SetAfterInvokeMethodDelegate(RunMethodDelegate after)
        {
            mAfterInvokeMethod = after;
        }

        internal static void RunBefore()
        {
            if (mBeforeInvokeMethod == null)
                return;

            mBeforeInvokeMethod();
        }

        internal static void RunAfter()
        {
            if (mAfterInvokeMethod == null)
                return;

            mAfterInvokeMethod();
        }

        static RunMethodDelegate mBeforeInvokeMethod;
        static RunMethodDelegate mAfterInvokeMethod;
    }
}
