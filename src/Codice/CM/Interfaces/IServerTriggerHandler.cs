/*
 * Declares trigger management for the server, as an interface that inherits
 * Codice.CM.Server.ICmService. Every method takes the organization id, a transaction Guid, the
 * caller's SEID and the client machine name. Create, delete and update take a whole TriggerInfo.
 * Lookups go by long id or by type, event subtype and RepositoryType.
 */
using System;
using System.Collections.Generic;

using Codice.CM.Common;

namespace Codice.CM.Interfaces
{
    public interface IServerTriggerHandler : Codice.CM.Server.ICmService
    {
        TriggerInfo CreateTrigger(
            uint orgId,
            TriggerInfo trigger,
            Guid trId,
            SEID user,
            string clientMachine);

        void DeleteTrigger(
            uint orgId,
            TriggerInfo trigger,
            Guid trId,
            SEID user,
            string clientMachine);

        void UpdateTrigger(
            uint orgId,
            TriggerInfo trigger,
            Guid trId,
            SEID user,
            string clientMachine);

        TriggerInfo GetTriggerById(
            uint orgId,
            long id,
            Guid trId,
            SEID user,
            string clientMachine);

        /// <summary>
        /// Adds an int position to the filters of GetTriggerList and returns a single TriggerInfo
        /// instead of an array.
        /// </summary>
        TriggerInfo GetTrigger(
            uint orgId,
            EnumTriggerType type,
            EnumTriggerEventType subtype,
            int position,
            RepositoryType repositoryType,
            Guid trId,
            SEID user,
            string clientMachine);

        TriggerInfo[] GetTriggerList(
            uint orgId,
            EnumTriggerType type,
            EnumTriggerEventType subtype,
            RepositoryType repositoryType,
            Guid trId,
            SEID user,
            string clientMachine);

        /// <summary>
        /// Filters by RepositoryType only, with no trigger type or subtype.
        /// </summary>
        TriggerInfo[] GetFullTriggerList(
            uint orgId,
            RepositoryType repositoryType,
            Guid trId,
            SEID user,
            string clientMachine);

        /// <summary>
        /// Takes two Guids: triggerTrId and the usual trId.
        /// </summary>
        void ExecuteAfterTrigger(
            uint orgId,
            Guid triggerTrId,
            Guid trId,
            SEID user,
            string clientMachine);
    }
}
