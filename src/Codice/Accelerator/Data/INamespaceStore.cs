/*
 * Declares creation of an organization's namespace data and of a named namespace, which returns a
 * numeric id.
 */
namespace Codice.Accelerator.Data
{
    public interface INamespaceStore
    {
        void CreateNamespacesData(uint orgId);
        uint CreateNamespace(uint orgId, string namespaceName);
    }
}
