/*
 * Blocking producer/consumer queue guarded by one lock. Enqueue adds an item and wakes one waiting
 * consumer. Dequeue blocks until an item arrives or the queue is marked finished. SetFinished lets
 * consumers drain what is left, while Cancel also drops the pending items.
 */
using System.Collections.Generic;
using System.Threading;

namespace Codice.GitRepo.Data.Upload
{
    internal class UploaderQueue<T>
    {
        internal void Enqueue(T data)
        {
            lock(mSyncLock)
            {
                // Items enqueued after SetFinished or Cancel are dropped without notice.
                if (mbIsFinished)
                    return;

                mQueue.Enqueue(data);
                Monitor.Pulse(mSyncLock);
            }
        }

        internal T Dequeue()
        {
            lock(mSyncLock)
            {
                while (true)
                {
                    if (mQueue.Count > 0)
                        return mQueue.Dequeue();

                    // Only reached when the queue is empty: once finished, Dequeue returns
                    // default(T) so consumers can stop, e.g. null for reference types.
                    if (mbIsFinished)
                        return default(T);

                    Monitor.Wait(mSyncLock);
                }
            }
        }

        internal void Cancel()
        {
            lock (mSyncLock)
            {
                mbIsFinished = true;
                mQueue.Clear();
                Monitor.PulseAll(mSyncLock); //Wakes up threads waiting in Dequeue
            }
        }

        internal void SetFinished()
        {
            lock (mSyncLock)
            {
                mbIsFinished = true;
                Monitor.PulseAll(mSyncLock); //Wakes up threads waiting in Dequeue
            }
        }

        Queue<T> mQueue = new Queue<T>();
        bool mbIsFinished;
        object mSyncLock = new object();
    }
}
