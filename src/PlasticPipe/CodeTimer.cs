/*
 * Times named intervals in milliseconds using Environment.TickCount. Each name has one slot: Start
 * stores the start tick and Stop replaces it with the elapsed time.
 */
using System;
using System.Collections.Generic;


namespace PlasticPipe
{
    class CodeTimer
    {
        internal void Start(string name)
        {
            // Add throws if the name was already started, even after Stop, because entries are
            // never removed.
            mTimers.Add(name, Environment.TickCount);
        }

        internal int Stop(string name)
        {
            // Integer subtraction keeps the elapsed time correct across a TickCount wrap. Get
            // returns an elapsed time only after Stop; before that it returns the raw start tick.
            mTimers[name] = Environment.TickCount-mTimers[name];
            return mTimers[name];
        }

        internal int Get(string name)
        {
            return mTimers[name];
        }

        Dictionary<string, int> mTimers = new Dictionary<string, int>();
    }
}
