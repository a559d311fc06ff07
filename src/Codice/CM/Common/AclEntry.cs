using System;

namespace Codice.CM.Common
{
    /// <summary>
    /// access rights configured for the specific user
    /// </summary>
    [Serializable]
    public class AclEntry
    {
        public SEID Seid;
        public Permission Perm;

        public AclEntry()
        {
            // Perm is never null after construction, while Seid stays null until assigned.
            Perm = new Permission();
        }
    }
}
