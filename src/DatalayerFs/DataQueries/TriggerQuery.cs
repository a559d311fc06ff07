/*
 * Runs static queries on the organization-wide repositories triggers file and converts each
 * TriggerRow into a TriggerInfo. Each owner id is resolved to a SEID through
 * SeidCache.GetRepositoriesSeid. Queries that can match many triggers return arrays, and single
 * lookups return null when nothing matches. Positions order triggers within a type and event:
 * FindTriggersByType sorts by them, and GetNextTriggerPosition returns one past the highest.
 */
using System.Collections.Generic;

using Codice.CM.Common;

using DatalayerFs.Caches;
using DatalayerFs.FindConditions;
using DatalayerFs.Serializers;

namespace DatalayerFs.DataQueries
{
    internal static class TriggerQuery
    {
        internal static TriggerInfo[] GetAllTriggers(
            uint orgId,
            RepositoryType repositoryType,
            StorageFiles storageFiles,
            SeidCache seidCache)
        {
            // Filters only by repository type, so triggers of every type and event are returned in
            // file order.
            List<TriggerRow> triggers = TriggerReader.Read(
                new FindByTriggerRepositoryType(repositoryType),
                storageFiles.GetRepositoriesTriggersFile(orgId));

            return BuildTriggerInfoArray(orgId, triggers, storageFiles, seidCache);
        }

        internal static TriggerInfo FindTriggerById(
            uint orgId,
            int triggerId,
            StorageFiles storageFiles,
            SeidCache seidCache)
        {
            TriggerRow trigger = TriggerReader.ReadFirst(
                new FindByTriggerId(triggerId),
                storageFiles.GetRepositoriesTriggersFile(orgId));

            // Returns null when no trigger row has this id.
            return BuildSingleTriggerInfo(orgId, ref trigger, storageFiles, seidCache);
        }

        internal static TriggerInfo[] FindTriggersByType(
            uint orgId,
            EnumTriggerType type,
            EnumTriggerEventType subtype,
            RepositoryType repositoryType,
            StorageFiles storageFiles,
            SeidCache seidCache)
        {
            List<TriggerRow> triggers = TriggerReader.Read(
                new FindByTriggerTypeAndRepositoryType(type, subtype, repositoryType),
                storageFiles.GetRepositoriesTriggersFile(orgId));

            // Sorted ascending by position. List.Sort is not stable, so triggers that share a
            // position can come out in any order.
            triggers.Sort(new TriggerComparer());

            return BuildTriggerInfoArray(orgId, triggers, storageFiles, seidCache);
        }

        internal static TriggerInfo FindTriggerByTypeAndPosition(
            uint orgId,
            EnumTriggerType type,
            EnumTriggerEventType subtype,
            int position,
            RepositoryType repositoryType,
            StorageFiles storageFiles,
            SeidCache seidCache)
        {
            TriggerRow trigger = TriggerReader.ReadFirst(
                new FindByTriggerTypePositionAndRepositoryType(type, subtype, position, repositoryType),
                storageFiles.GetRepositoriesTriggersFile(orgId));

            return BuildSingleTriggerInfo(orgId, ref trigger, storageFiles, seidCache);
        }

        /// <summary>
        /// Scans the triggers of this type, event and repository type for the highest position. The
        /// maximum starts at 0, so an empty set gives 1, positions 2, 5 and 3 give 6, and negative
        /// positions never raise it.
        /// </summary>
        internal static int GetNextTriggerPosition(
            uint orgId,
            EnumTriggerType type,
            EnumTriggerEventType subtype,
            RepositoryType repositoryType,
            StorageFiles storageFiles)
        {
            List<TriggerRow> triggers = TriggerReader.Read(
                new FindByTriggerTypeAndRepositoryType(type, subtype, repositoryType),
                storageFiles.GetRepositoriesTriggersFile(orgId));

            int max_position = 0;

            foreach (TriggerRow trigger in triggers)
            {
                if (trigger.Position > max_position)
                    max_position = trigger.Position;
            }

            return max_position + 1;
        }

        static TriggerInfo[] BuildTriggerInfoArray(
            uint orgId,
            List<TriggerRow> triggers,
            StorageFiles storageFiles,
            SeidCache seidCache)
        {
            // The output keeps the order of the input rows, and each row's owner is resolved
            // separately.
            TriggerInfo[] result = new TriggerInfo[triggers.Count];

            for (int i = 0; i < result.Length; i++)
            {
                TriggerRow trigger = triggers[i];
                result[i] = BuildTriggerInfo(ref trigger,
                    seidCache.GetRepositoriesSeid(orgId, trigger.OwnerId));
            }

            return result;
        }

        static TriggerInfo BuildSingleTriggerInfo(
            uint orgId,
            ref TriggerRow trigger,
            StorageFiles storageFiles,
            SeidCache seidCache)
        {
            // An empty row from ReadFirst means no match, so null is returned instead of a
            // TriggerInfo.
            if (TriggerRow.IsEmpty(ref trigger))
                return null;

            return BuildTriggerInfo(ref trigger,
                seidCache.GetRepositoriesSeid(orgId, trigger.OwnerId));
        }

        /// <summary>
        /// The numeric type, event type and repository type fields are cast straight to their
        /// enums, with no range check.
        /// </summary>
        static TriggerInfo BuildTriggerInfo(
            ref TriggerRow trigger,
            SEID seid)
        {
            TriggerInfo result = new TriggerInfo();
            result.Id = trigger.Id;
            result.Owner = seid;
            result.Position = trigger.Position;
            result.Type = (EnumTriggerType)trigger.Type;
            result.EventType = (EnumTriggerEventType)trigger.EventType;
            result.Name = trigger.Name;
            result.Path = trigger.Path;
            result.Filter = trigger.Filter;
            result.RepositoryType = (RepositoryType)trigger.RepositoryType;
            return result;
        }

        /// <summary>
        /// Orders rows by Position only; no other field breaks ties.
        /// </summary>
        class TriggerComparer : IComparer<TriggerRow>
        {
            int IComparer<TriggerRow>.Compare(TriggerRow x, TriggerRow y)
            {
                // The sign of the difference gives the order: positions 2 and 5 give -3, so 2
                // sorts first.
                return x.Position - y.Position;
            }
        }
    }
}
