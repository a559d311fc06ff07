namespace Codice.CM.Server
{
    /// <summary>
    /// Throws when the organization cannot be used.
    /// </summary>
    public interface IOrganizationChecker
    {
        void CheckOrganization(string organization);
    }
}
