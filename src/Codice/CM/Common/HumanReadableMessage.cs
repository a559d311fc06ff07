using System;

namespace Codice.CM.Common
{
    /// <summary>
    /// What a trigger tells people about an operation (chat and web triggers): the
    /// action, who did it, where, on what, and the links to see it.
    /// </summary>
    [Serializable]
    public class HumanReadableMessage
    {
        public EnumTriggerType Action;
        public bool IsAfterAction;
        public bool IsAttribute;
        public string Author;
        public string Server;
        public string Repository;
        public string Branch;
        public string Label;
        public string ItemName;
        public string Comment;
        public long Changeset = -1;
        public long DestinationChangeset = -1;
        public string ReviewTarget;
        public string PlasticLink;
        public string DesktopHttpLink;
        public string DashboardLink;
    }
}
