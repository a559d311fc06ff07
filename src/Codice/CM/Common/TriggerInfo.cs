/*
 * Serializable data record describing a trigger: its id, name, type, event, path, filter, position
 * and repository type.
 */
using System;

namespace Codice.CM.Common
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
        /// <summary>
        /// Position starts at -1 and RepositoryType at VCS unless a caller sets them.
        /// </summary>
        public int Position = -1; 
        public RepositoryType RepositoryType = RepositoryType.VCS;
    }
}
