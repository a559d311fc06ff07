namespace Codice.CM.Server.Usage
{
    /// <summary>
    /// Totals of the active, tracked repositories of an organization.
    /// </summary>
    public class OrganizationUsageSummary
    {
        public ulong DatabaseSize;
        public ulong DataSize;
    }
}
