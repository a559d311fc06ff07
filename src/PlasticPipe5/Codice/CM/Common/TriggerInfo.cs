/*
 * Describes one trigger as a serializable ObjectInfo, with its types, path, filter and position.
 */
using System;

namespace PlasticPipe5.Codice.CM.Common
{
    [Serializable]
    public class TriggerInfo : ObjectInfo
    {
        public long Id;
        public string Name;
        public EnumTriggerType Type;
        public EnumTriggerEventType EventType;
        public string Path;
        public string Filter;
        public int Position = -1;
    }
}
