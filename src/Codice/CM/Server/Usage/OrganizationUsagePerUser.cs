using System.Collections.Generic;

namespace Codice.CM.Server.Usage
{
    /// <summary>
    /// Accumulated usage of each user of an organization. UserUsages and Users are parallel
    /// lists: entry i of UserUsages belongs to Users[i].
    /// </summary>
    public class OrganizationUsagePerUser
    {
        internal List<UserUsage> UserUsages = new List<UserUsage>();
        internal List<string> Users = new List<string>();
    }
}
