/*
 * Declares registering an organization by id, name, unity org id and type.
 */
namespace Codice.CM.Server
{
    public interface IAddOrganization
    {
        void Add(uint id, string organizationName, string unityOrgId, Organizations.Type type);
    }
}
