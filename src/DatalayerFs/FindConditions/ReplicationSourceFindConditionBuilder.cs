/*
 * Chooses a replication source row condition for one query predicate. Source id predicates become
 * an int test on the row Id, and source server and source repository predicates become string
 * tests on those fields. Each predicate is compiled once by FieldConditionBuilder, and any other
 * field type throws NotSupportedException.
 */
using System;

using Codice.CM.Common;

using DatalayerFs.Serializers;

namespace DatalayerFs.FindConditions
{
    internal static class ReplicationSourceFindConditionBuilder
    {
        internal static IFindCondition<ReplicationSourceRow> BuildFromPredicate(
            RepId repId, Predicate predicate, StorageFiles storageFiles)
        {
            switch (predicate.FieldType)
            {
                case EnumQueryAttributeType.SourceId:
                    return new FindByReplicationSourceIdCondition(
                        FieldConditionBuilder.BuildIntCondition(predicate));
                case EnumQueryAttributeType.SourceServer:
                    return new FindByReplicationSourceServerCondition(
                        FieldConditionBuilder.BuildStringCondition(predicate));
                case EnumQueryAttributeType.SourceRepository:
                    return new FindByReplicationSourceRepositoryCondition(
                        FieldConditionBuilder.BuildStringCondition(predicate));

                default:
                    throw new NotSupportedException(string.Format(
                        "The condition {0} is not supported yet.", predicate.FieldType));
            }
        }
    }
}
