/*
 * Chooses the replication log row condition for one query predicate by its field type. Date, id
 * and package predicates are tested on fields of the row itself. Branch, owner, source repository
 * and source server predicates first read other repository data through storageFiles to turn names
 * or branch ids into id sets. The branch case does the most work: it queries changesets, branches
 * and replication log ids before any row is scanned.
 */
using System;

using Codice.CM.Common;

using DatalayerFs.DataQueries;
using DatalayerFs.Serializers;

namespace DatalayerFs.FindConditions
{
    internal static class ReplicationLogFindConditionBuilder
    {
        internal static IFindCondition<ReplicationLogRow> BuildFromPredicate(
            uint orgId,
            RepId repId,
            Predicate predicate,
            StorageFiles storageFiles)
        {
            switch (predicate.FieldType)
            {
                case EnumQueryAttributeType.ReplicationLogBranch:
                    return FindByReplicationLogBranch.Build(
                        orgId,
                        repId,
                        FieldConditionBuilder.BuildIntCondition(predicate),
                        storageFiles);
                case EnumQueryAttributeType.ReplicationLogDate:
                    return new FindByReplicationLogDate(FieldConditionBuilder.BuildDateCondition(predicate));
                case EnumQueryAttributeType.ReplicationLogId:
                    return new FindByReplicationLogId(FieldConditionBuilder.BuildIntCondition(predicate));
                case EnumQueryAttributeType.ReplicationLogOwner:
                    return FindByReplicationLogOwner.Build(
                        orgId,
                        repId,
                        FieldConditionBuilder.BuildStringCondition(predicate),
                        storageFiles);
                // Source repository names are matched against replication source rows, not against
                // the log row, through FindByReplicationLogSourceRepository.
                case EnumQueryAttributeType.SourceRepository:
                    return FindByReplicationLogSourceRepository.Build(
                        orgId,
                        repId,
                        FieldConditionBuilder.BuildStringCondition(predicate),
                        storageFiles);
                case EnumQueryAttributeType.SourceServer:
                    return FindByReplicationLogSourceServer.Build(
                        orgId,
                        repId,
                        FieldConditionBuilder.BuildStringCondition(predicate),
                        storageFiles);
                // BuildBooleanCondition yields the Func<bool, bool> that the package condition
                // applies to IsPackageReplication.
                case EnumQueryAttributeType.ReplicationLogPackage:
                    return new FindByReplicationLogPackageCondition(
                        FieldConditionBuilder.BuildBooleanCondition(predicate));
                // Any other field type, including the SourceId attribute, throws
                // NotSupportedException.
                default:
                    throw new NotSupportedException(string.Format(
                        "The condition {0} is not supported yet.", predicate.FieldType));
            }
        }
    }
}
