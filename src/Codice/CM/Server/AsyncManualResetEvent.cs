using System.Threading;
using System.Threading.Tasks;

namespace Codice.CM.Server
{
    /// <summary>
    /// AsyncManualResetEvent is the equivalent of ManualResetEvent but with the ability to leverage asynchronous 
    /// functions. Using this construct allows better use of threads by not waiting on the mResetEvent.WaitHandle
    /// </summary>
    public sealed class AsyncManualResetEvent
    {
        public AsyncManualResetEvent(bool set)
        {
            // RunContinuationsAsynchronously keeps awaiting code from running inline inside
            // SetResult, which is called here while mSyncLock is held.
            mTcs = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
            if (set)
            {
                mTcs.SetResult();
            }
        }

        /// <summary>
        /// Check if the event is triggered.
        /// </summary>
        /// <returns>True is the event is triggered.</returns>
        public bool IsSet()
        {
            lock (mSyncLock)
            {
                return mTcs.Task.IsCompleted;
            }
        }

        /// <summary>
        /// Wait asynchrounsly for the manual event to be triggered.
        /// </summary>
        public async Task WaitAsync(CancellationToken cancellationToken)
        {
            Task waitTask;
            lock (mSyncLock)
            {
                // The task is read under the lock but awaited outside it. A waiter holding an
                // uncompleted task is released by the next Set or PulseAll.
                waitTask = mTcs.Task;
            }
            if (waitTask.IsCompleted)
                return;
            // Cancellation ends only this wait, with OperationCanceledException. The event state
            // is untouched.
            await waitTask.WaitAsync(cancellationToken);
        }

        /// <summary>
        /// Trigger the event.
        /// </summary>
        public void Set()
        {
            lock (mSyncLock)
            {
                if (!mTcs.Task.IsCompleted)
                {
                    mTcs.SetResult();
                }
            }
        }

        /// <summary>
        /// Reset the event.
        /// </summary>
        public void Reset()
        {
            lock (mSyncLock)
            {
                if (mTcs.Task.IsCompleted)
                {
                    // Only a completed source is replaced, so waiters on an unset event keep the
                    // same task.
                    mTcs = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
                }
            }
        }

        /// <summary>
        /// Release the waitings and reset the event at once
        /// </summary>
        public void PulseAll()
        {
            lock (mSyncLock)
            {
                if (!mTcs.Task.IsCompleted)
                {
                    mTcs.SetResult();
                }
                // Current waiters are released, but the event is left unset, so later callers wait
                // for the next Set.
                mTcs = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
            }
        }

        private TaskCompletionSource mTcs;
        private readonly object mSyncLock = new();
    }
}
