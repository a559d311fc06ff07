/*
 * Declares replacing an organization's unity org id, found by organization name.
 */
namespace Codice.CM.Server
{
    public interface IChangeOrganizationUnityOrgId
    {
        bool ChangeUnityOrgId(string organizationName, string newUnityOrgId);
    }
}
