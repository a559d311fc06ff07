namespace Codice.CM.Server
{
    /// <summary>
    /// Resolves the id of an organization from its name.
    /// </summary>
    public interface IGetOrganizationId
    {
        uint GetOrganizationId(string organizationName);
        bool TryGetOrganizationId(string organizationName, out uint orgId);
    }
}
