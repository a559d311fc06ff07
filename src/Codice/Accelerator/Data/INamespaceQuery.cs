/*
 * Declares a lookup from a namespace name to its numeric id within an organization, reporting
 * success through its bool result.
 */
namespace Codice.Accelerator.Data
{
    public interface INamespaceQuery
    {
        bool TryGetNamespaceId(uint orgId, string namespaceName, out uint namespaceId);
    }
}
