/*
 * Identifies one blob of a workspace connection by the repository id-spec row it belongs to and a
 * numeric id.
 */
using DatalayerFs.Serializers.Workspaces;
using UvcsConnection = DatalayerFs.Serializers.Workspaces.UvcsConnection;

namespace DatalayerFs
{
    internal class UvcsBlob
    {
        internal readonly UvcsConnection.RepIdSpecRow RepIdSpec;
        internal readonly int Id;

        internal UvcsBlob(UvcsConnection.RepIdSpecRow repIdSpec, int id)
        {
            RepIdSpec = repIdSpec;
            Id = id;
        }
    }
}
