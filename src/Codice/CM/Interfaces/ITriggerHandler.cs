/*
 * Declares trigger management: creating, updating and deleting TriggerInfo records, listing them
 * by repository type or by type and event subtype, fetching one at a position, and running
 * after-triggers for a transaction Guid.
 */
using System;
using System.Collections.Generic;

using Codice.CM.Common;

namespace Codice.CM.Interfaces
{
    public interface ITriggerHandler
    {
        void ExecuteAfterTrigger(
            Guid triggerTrId);

        TriggerInfo CreateTrigger(
            TriggerInfo trigger);

        void UpdateTrigger(
            TriggerInfo trigger);

        void DeleteTrigger(
            TriggerInfo trigger);

        TriggerInfo[] GetFullTriggerList(
            RepositoryType repositoryType);

        TriggerInfo[] GetTriggerList(
            EnumTriggerType type,
            EnumTriggerEventType subtype,
            RepositoryType repositoryType);

        TriggerInfo GetTrigger(
            EnumTriggerType type,
            EnumTriggerEventType subtype,
            int position,
            RepositoryType repositoryType);
    }
}
