/*
 * Wraps Stopwatch with a running flag, so a stopped timer can be restarted from zero only when it
 * is not running. The constructor is private, so every instance comes from StartNew already
 * started. Stop returns the elapsed milliseconds.
 */
using System.Diagnostics;

namespace PlasticPipe
{
    public class PlasticStopwatch
    {
        public static PlasticStopwatch StartNew()
        {
            PlasticStopwatch result = new PlasticStopwatch();
            result.mStopWatch = new Stopwatch();
            result.mStopWatch.Start();
            result.mIsRunning = true;
            return result;
        }

        public long Stop()
        {
            mIsRunning = false;
            mStopWatch.Stop();
            // A second Stop returns the same value, because the stopwatch is already stopped.
            return mStopWatch.ElapsedMilliseconds;
        }

        public void RestartIfNotRunning()
        {
            if (mIsRunning)
                return;

            Restart();
        }

        internal void Restart()
        {
            mIsRunning = true;
            // Reset zeroes the elapsed time before Start, so time measured before the last Stop is
            // not added to the new interval.
            mStopWatch.Reset();
            mStopWatch.Start();
        }

        PlasticStopwatch()
        {
        }

        Stopwatch mStopWatch;
        bool mIsRunning = true;
    }
}
