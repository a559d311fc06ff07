/*
 * Declares a mapping from a numeric organization id to its UnityOrgId string.
 */
namespace Codice.CM.Server
{
    public interface IGetOrganizationUnityOrgId
    {
        string GetUnityOrgId(uint orgId);
    }
}
