/*
 * Answers whether a named organization is read-only, resolving its id through the injected lookup
 * and asking the configured OrganizationReadOnlyMode.
 */
namespace Codice.CM.Server.ReadOnly
{
    public class OrganizationIsInReadOnlyMode : IOrganizationIsInReadonlyMode
    {
        public OrganizationIsInReadOnlyMode(IGetOrganizationId getOrganizationId)
        {
            mGetOrganizationId = getOrganizationId;
        }

        public bool IsInReadonlyMode(string organizationName, out ReadonlyReason reason)
        {
            OrganizationReadOnlyMode organizationReadOnlyMode =
                OrganizationReadOnlyMode.GetIfConfigured();

            // With no organization read-only mode configured, every organization counts as
            // writable and the name is never looked up.
            if (organizationReadOnlyMode == null)
            {
                reason = ReadonlyReason.None;
                return false;
            }

            return organizationReadOnlyMode.IsReadonlyModeEnabled(
                mGetOrganizationId.GetOrganizationId(organizationName), out reason);
        }

        readonly IGetOrganizationId mGetOrganizationId;
    }
}
