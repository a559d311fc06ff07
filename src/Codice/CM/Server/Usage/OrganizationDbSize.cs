using System.Collections.Generic;

namespace Codice.CM.Server.Usage
{
    /// <summary>
    /// Disk space of an organization's databases: the repositories database and each
    /// repository's own database.
    /// </summary>
    public class OrganizationDbSize
    {
        public uint OrganizationId;
        public ulong RepositoriesUsedSizeInB;
        public List<RepositoryDbSize> RepositoryDbSizes = new List<RepositoryDbSize>();
    }
}
