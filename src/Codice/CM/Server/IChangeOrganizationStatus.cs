namespace Codice.CM.Server
{
    /// <summary>
    /// Sets the status of an organization, found by name or by id. On false, errorMessage says
    /// why.
    /// </summary>
    public interface IChangeOrganizationStatus
    {
        bool TryChangeStatusByOrganizationName(
            string organizationName, string toStatus, out string errorMessage);

        bool TryChangeStatusByOrganizationId(
            uint organizationId, string toStatus, out string errorMessage);
    }
}
