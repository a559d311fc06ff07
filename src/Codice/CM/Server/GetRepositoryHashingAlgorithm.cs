/*
 * Resolves a repository's hash algorithm from an internal attribute set on its changeset zero,
 * falling back to the server's configured default whenever a lookup step finds nothing usable.
 */
using System;

using Codice.CM.Common;
using Codice.CM.Data;
using Codice.Utils;

namespace Codice.CM.Server
{
    internal static class GetRepositoryHashingAlgorithm
    {
        internal static HashAlgorithmType Get(uint orgId, RepId repId)
        {
            IDataQuery dataQuery = DataQueryFactory.Get();

            long hashingAlgorithmAttrId = dataQuery.GetAttributeIdFromGuid(
                orgId,
                repId,
                InternalAttributes.RepositoryHashingAlgorithm.Guid);

            // A -1 id means the attribute is not defined in this repository.
            if (hashingAlgorithmAttrId == -1L)
            {
                return ServerConf.Get().GetDefaultHashingAlgorithm();
            }

            // The value is read from the changeset-zero object, so one stored value covers the
            // whole repository.
            string hashingAlgorithmValue = dataQuery.FindAttributeRealizationValueForObject(
                orgId,
                repId,
                hashingAlgorithmAttrId,
                dataQuery.GetChangesetZeroObjectId(orgId, repId));

            if (string.IsNullOrEmpty(hashingAlgorithmValue))
            {
                return ServerConf.Get().GetDefaultHashingAlgorithm();
            }

            HashAlgorithmType result = GetHashAlgorithmTypeFromAttributeValue(hashingAlgorithmValue);

            // A stored value of "unknown" in any casing parses to Unknown here and so also falls
            // back.
            if (result == HashAlgorithmType.Unknown)
            {
                return ServerConf.Get().GetDefaultHashingAlgorithm();
            }

            return result;
        }

        private static HashAlgorithmType GetHashAlgorithmTypeFromAttributeValue(string attributeValue)
        {
            HashAlgorithmType result;

            // Matching ignores case; text that names no member throws instead of falling back.
            if (!Enum.TryParse(attributeValue, true, out result))
            {
                throw new CmException("UNKNOWN_HASH_ALGORITHM_TYPE", attributeValue);
            }

            return result;
        }
    }
}
