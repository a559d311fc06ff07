/*
 * Matches trigger rows that belong to one repository type by comparing the row's byte field with
 * the enum value cast to a byte.
 */
using Codice.CM.Common;

using DatalayerFs.Serializers;

namespace DatalayerFs.FindConditions
{
    internal sealed class FindByTriggerRepositoryType : IFindCondition<TriggerRow>
    {
        internal FindByTriggerRepositoryType(RepositoryType repositoryType)
        {
            // The enum is cast once here, so each Matches call is a plain byte comparison.
            mTargetRepositoryType = (byte)repositoryType;
        }

        bool IFindCondition<TriggerRow>.Matches(ref TriggerRow current)
        {
            return current.RepositoryType == mTargetRepositoryType;
        }

        private readonly byte mTargetRepositoryType;
    }
}
