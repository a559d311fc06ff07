/*
 * Holds the action that stops a server's main loop, together with how many times launching the
 * accept loop may be retried; both values are fixed at construction.
 */
namespace PlasticPipe.PlasticProtocol.Server
{
    using System;

    public class AcceptLoopParams
    {
        /// <summary>
        /// Shared instance whose stop action does nothing and whose retry limit is int.MaxValue.
        /// </summary>
        public readonly static AcceptLoopParams None = new AcceptLoopParams(() => { }, int.MaxValue);

        public Action StopMainLoopAction { get { return mStopMainLoopAction; } }
        public const int DEFAULT_MAX_ACCEPT_LOOP_LAUNCH_RETRIES = 3;

        public int MaxAcceptLoopLaunchRetries { get { return mMaxAcceptLoopLaunchRetries; } }

        public AcceptLoopParams(Action stopMainAction): this(stopMainAction, DEFAULT_MAX_ACCEPT_LOOP_LAUNCH_RETRIES)
        {
        }

        public AcceptLoopParams(Action stopMainLoopAction, int maxAcceptLoopLaunchRetries)
        {
            mStopMainLoopAction = stopMainLoopAction;
            mMaxAcceptLoopLaunchRetries = maxAcceptLoopLaunchRetries;
        }

        readonly Action mStopMainLoopAction;
        readonly int mMaxAcceptLoopLaunchRetries;
    }
}
