/*
 * Thin wrappers over the Organizations store: WithId adds an organization record with its id,
 * name, Unity id and type, and Exists checks for one by name.
 */
namespace Codice.CM.Server
{
    internal static class RegisterOrganization
    {
        internal static void WithId(uint id, string organizationName, string unityOrgId, Organizations.Type type)
        {
            IAddOrganization writer = Organizations.Get();
            writer.Add(id, organizationName, unityOrgId, type);
        }

        internal static bool Exists(string organizationName)
        {
            IOrganizationExists organizationExists = Organizations.Get();
            return organizationExists.ExistsWithName(organizationName);
        }
    }
}
