/*
 * Keeps, for each trigger event type, the list of triggers subscribed to it, with every access
 * under one lock. RegisterTrigger adds one shared Trigger object to the list of each event it
 * names. TryUnregisterTrigger removes every entry with a given id across all lists.
 * GetClientsByTriggerType returns a copy, so callers can walk it without holding the lock.
 */
using System.Collections.Generic;

namespace Codice.CM.Server.WebSockets
{
    public class TriggersRegistry
    {
        public void RegisterTrigger(
            string id,
            string name,
            List<TriggerEventType> events)
        {
            var trigger = new Trigger(id, name);
            lock (mLock)
            {
                // An event repeated in events adds the trigger to that list twice, and
                // unregistering removes both entries.
                foreach (TriggerEventType eventType in events)
                {
                    List<Trigger> triggers;
                    if (!mTriggers.TryGetValue(eventType, out triggers))
                    {
                        triggers = new List<Trigger>();
                        mTriggers.Add(eventType, triggers);
                    }

                    triggers.Add(trigger);
                }
            }
        }

        public bool TryUnregisterTrigger(string id, out string triggerName)
        {
            triggerName = null;

            lock (mLock)
            {
                foreach (var triggers in mTriggers.Values)
                {
                    // Walking backwards keeps RemoveAt from shifting an unvisited entry into the
                    // current index.
                    for (int i = triggers.Count - 1; i >= 0; i--)
                    {
                        if (triggers[i].Id != id)
                            continue;

                        // When several entries match, the name of the last one removed is
                        // returned. A list emptied here stays in the dictionary.
                        triggerName = triggers[i].Name;
                        triggers.RemoveAt(i);
                    }
                }
            }

            // The result depends on the name found, so a trigger whose name is null gives false.
            return triggerName != null;
        }

        public List<Trigger> GetClientsByTriggerType(TriggerEventType type)
        {
            lock (mLock)
            {
                List<Trigger> triggersByType;
                if (!mTriggers.TryGetValue(type, out triggersByType))
                    return new List<Trigger>(0);

                // Returns a copy, so later registrations do not change the caller's list. An event
                // with no entry gives an empty list.
                return new List<Trigger>(triggersByType);
            }
        }

        public class Trigger
        {
            internal Trigger(
                string id,
                string name)
            {
                Id = id;
                Name = name;
            }

            public readonly string Id;
            public readonly string Name;
        }

        private object mLock = new object();
        private Dictionary<TriggerEventType, List<Trigger>> mTriggers =
            new Dictionary<TriggerEventType, List<Trigger>>();
    }
}
