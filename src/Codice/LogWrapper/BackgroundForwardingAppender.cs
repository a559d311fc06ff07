/*
 * Acts as a log4net forwarding appender that queues events under a lock and lets a single
 * background thread pass them to the attached appenders, so callers do not wait for output.
 * ActivateOptions starts the worker. Append enqueues events and pulses the lock. OnClose sets the
 * closing flag, wakes the worker and joins it. The worker drains whatever is still queued before
 * it exits.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Threading;

using log4net.Appender;
using log4net.Core;
using log4net.Util;

namespace Codice.LogWrapper
{
    //this appender saves all the log lines in a queue and process them in a
    //background thread
    [Obfuscation(Exclude = true)]
    class BackgroundForwardingAppender : ForwardingAppender
    {
        public BackgroundForwardingAppender()
        {
            mWorker = new Thread(ProccessEvents);
            // As a background thread, the worker does not keep the process alive if OnClose is
            // never called.
            mWorker.IsBackground = true;
        }

        public override void ActivateOptions()
        {
            mWorker.Name = "BackgroundForwardingAppender '" + this.Name + "' - worker";
            // Name is read here, once configuration has set it; a second ActivateOptions call
            // would make Thread.Start throw.
            mWorker.Start();
            base.ActivateOptions();
        }

        protected override void OnClose()
        {
            lock (mEventsLock)
            {
                mbIsClosing = true;
                Monitor.PulseAll(mEventsLock);
            }

            // Join waits until the worker has emptied the queue, so events accepted before closing
            // are forwarded before base.OnClose runs.
            mWorker.Join();

            base.OnClose();
        }

        protected override void Append(LoggingEvent loggingEvent)
        {
            if (loggingEvent == null)
                return;

            // Fixing the thread name and properties captures them on the calling thread; if they
            // were read later on the worker, they would describe the worker thread instead.
            loggingEvent.Fix |=
                FixFlags.ThreadName |
                FixFlags.Properties;

            lock (mEventsLock)
            {
                // Once closing has begun, new events are dropped.
                if (mbIsClosing)
                    return;

                mQueue.Enqueue(loggingEvent);
                Monitor.Pulse(mEventsLock);
            }
        }

        protected override void Append(LoggingEvent[] loggingEvents)
        {
            if (loggingEvents == null || loggingEvents.Length == 0)
                return;

            for (int i = 0; i < loggingEvents.Length; i++)
            {
                LoggingEvent loggingEvent = loggingEvents[i];

                if (loggingEvent == null)
                    continue;

                loggingEvent.Fix |=
                    FixFlags.ThreadName |
                    FixFlags.Properties;
            }

            // The whole batch is enqueued under one lock with a single Pulse, because only the one
            // worker waits on this lock.
            lock (mEventsLock)
            {
                if (mbIsClosing)
                    return;

                for (int i = 0; i < loggingEvents.Length; i++)
                {
                    if (loggingEvents[i] == null)
                        continue;

                    mQueue.Enqueue(loggingEvents[i]);
                }

                Monitor.Pulse(mEventsLock);
            }
        }

        void ProccessEvents()
        {
            while (true)
            {
                LoggingEvent loggingEvent = null;

                lock (mEventsLock)
                {
                    // Wait sits inside a loop so that the queue is checked again after each
                    // wake-up; the worker returns only when the queue is empty and closing is set.
                    while (mQueue.Count == 0)
                    {
                        if (!mbIsClosing)
                            Monitor.Wait(mEventsLock);
                        else
                            return; // Shutting down now
                    }

                    loggingEvent = mQueue.Dequeue();
                }

                //this is the only appender with a separate thread so no locking
                //needed
                try
                {
                    base.Append(loggingEvent);
                }
                catch (Exception e)
                {
                    LogLog.Error(
                        typeof(BackgroundForwardingAppender),
                        "BackgroundForwardingAppender '" + Name + "' worker swallowed an exception", e);
                }
            }
        }

        bool mbIsClosing;
        readonly Queue<LoggingEvent> mQueue = new Queue<LoggingEvent>();
        readonly object mEventsLock = new object();
        readonly Thread mWorker;
    }
}
