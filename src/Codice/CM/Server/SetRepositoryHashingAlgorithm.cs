using Codice.CM.Common;
using Codice.CM.Data;
using Codice.Utils;

namespace Codice.CM.Server
{
    /// <summary>
    /// Counterpart of GetRepositoryHashingAlgorithm: the algorithm is kept as the value of an
    /// internal attribute on changeset zero's object.
    /// </summary>
    internal static class SetRepositoryHashingAlgorithm
    {
        /// <summary>
        /// The attribute, when it has to be created, is owned by the repository's owner.
        /// </summary>
        internal static void Set(uint orgId, RepId repId, HashAlgorithmType algorithm)
        {
            RepositoryInfo repInfo = RepositoryQueryFactory.Get().GetRepositoryInfo(orgId, repId);

            if (repInfo == null)
                throw new CmException("REP_DOESNT_EXIST", repId);

            Set(orgId, repId, algorithm, repInfo.Owner);
        }

        internal static void Set(uint orgId, RepId repId, HashAlgorithmType algorithm, SEID owner)
        {
            IDataStore store = DataStoreFactory.Get();

            long attrId = store.GetInternalAttributeIdFromGuidOrCreateNew(
                orgId,
                repId,
                InternalAttributes.RepositoryHashingAlgorithm.Name,
                InternalAttributes.RepositoryHashingAlgorithm.Guid,
                owner);

            store.CreateOrUpdateValueForAttributeRealization(
                orgId,
                repId,
                attrId,
                DataQueryFactory.Get().GetChangesetZeroObjectId(orgId, repId),
                algorithm.ToString(),
                owner,
                SystemDateTime.GetFullTimestamp());
        }
    }
}
