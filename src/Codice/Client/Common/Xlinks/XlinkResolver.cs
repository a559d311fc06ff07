using Codice.Client.Commands.Xlinks;
using Codice.CM.Common;
using Codice.CM.Common.Tree;

namespace Codice.Client.Common.Xlinks
{
    /// <summary>
    /// Resolves an xlink against the repository that holds it: relative names and servers are
    /// taken from that repository, and the xlinked changeset GUID is turned into its number.
    /// </summary>
    public class XlinkResolver
    {
        public static XlinkResolver Get()
        {
            return mInstance;
        }

        public RepositorySpec GetValidRepositorySpec(Xlink xlink, RepositorySpec parentRepSpec)
        {
            return GetValidXlinkRepositorySpec.Get(
                xlink, parentRepSpec.Name, parentRepSpec.Server);
        }

        /// <summary>
        /// Null when the xlinked repository is not found.
        /// </summary>
        public RepositoryInfo GetRepositoryInfo(Xlink xlink, RepositorySpec parentRepSpec)
        {
            return RepositorySpecResolverProvider.Get().GetRepInfo(
                GetValidRepositorySpec(xlink, parentRepSpec));
        }

        /// <summary>
        /// A copy of the xlink carrying the number of its changeset in the xlinked repository. It
        /// stays unresolved when the repository or the changeset are not found. Null for null.
        /// </summary>
        public ClientXlink ConvertXlinkToClientXlink(Xlink xlink, RepositorySpec parentRepSpec)
        {
            if (xlink == null)
                return null;

            ClientXlink result = ClientXlink.IsClientXlink(xlink) ?
                ((ClientXlink)xlink).CloneClientXlink() : ClientXlink.Clone(xlink);

            if (!result.IsUnresolved)
                return result;

            RepositoryInfo repInfo = GetRepositoryInfo(xlink, parentRepSpec);
            if (repInfo == null)
                return result;

            ChangesetInfo csInfo = CmConnection.Get().GetItemHandler(repInfo.Server)
                .GetChangesetInfo(repInfo.Id, xlink.ChangesetGuid);

            if (csInfo != null)
                result.ChangesetId = csInfo.ChangesetId;

            return result;
        }

        static readonly XlinkResolver mInstance = new XlinkResolver();
    }
}
