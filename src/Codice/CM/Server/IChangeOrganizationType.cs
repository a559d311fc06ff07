namespace Codice.CM.Server
{
    /// <summary>
    /// Moves an organization between the cloud and unity types; each returns the organization id.
    /// </summary>
    public interface IChangeOrganizationType
    {
        uint ToUnity(string organizationName, string genesisOrgId);
        uint ToCloud(string genesisOrgId, string organizationName);
    }
}
