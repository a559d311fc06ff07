/*
 * Reads a registration message, a JSON object with type, name and eventlist properties, into Data
 * and decides whether it is usable. ParseMessage returns null only when type does not name a
 * ClientType, matched ignoring case. IsValidMessage then requires at least one recognised event
 * for a MergeTrigger, and a non-empty name for every other type.
 */
using System;
using System.Collections.Generic;

namespace Codice.CM.Server.WebSockets
{
    internal static class RegisterClient
    {
        internal class Data
        {
            internal ClientType Type;
            internal string Name;
            internal List<TriggerEventType> EventList;
        }

        internal static Data ParseMessage(string message)
        {
            Data registerClientData = new Data();
            // Enum.TryParse also accepts numeric text, so a numeric type parses to the member with
            // that value.
            if (!Enum.TryParse(
                    JSONReader.ReadProperty(message, TYPE),
                    /*ignoreCase*/true,
                    out registerClientData.Type))
            {
                return null;
            }

            registerClientData.Name = JSONReader.ReadProperty(message, NAME);
            List<string> eventList = JSONReader.ReadPropertyList(message, EVENT_LIST);
            registerClientData.EventList = ParseEventList(eventList);
            return registerClientData;
        }

        /// <summary>
        /// Event names that do not parse, ignoring case, are dropped silently. A list made only of
        /// unknown names therefore becomes empty, which IsValidMessage rejects for a MergeTrigger.
        /// </summary>
        private static List<TriggerEventType> ParseEventList(List<string> events)
        {
            List<TriggerEventType> result = new List<TriggerEventType> { };

            foreach (string eventItem in events)
            {
                TriggerEventType eventType;
                if (!Enum.TryParse(eventItem, /*ignoreCase*/true, out eventType))
                    continue;

                result.Add(eventType);
            }
            return result;
        }

        internal static bool IsValidMessage(Data data)
        {
            if (data == null)
                return false;

            if (data.Type == ClientType.MergeTrigger)
                return data.EventList.Count > 0;

            return !string.IsNullOrEmpty(data.Name);
        }

        private const string TYPE = "type";
        private const string NAME = "name";
        private const string EVENT_LIST = "eventlist";
    }
}
