/*
 * Runs organization-scoped trigger operations for the cloud API: listing, fetching, creating,
 * editing and deleting server triggers, and checking webtrigger paths. Each operation turns the
 * organization name into its id, takes the caller's SEID or else the one from GetAdminSeid, and
 * makes every server call through AuthenticatedCall.RunForOrganization. The trigger handler is
 * looked up from the ServiceGarage on each call. Server TriggerInfo objects are mapped to the
 * API's TriggerInfo, whose Type joins event type and trigger type with a hyphen, the same form
 * BuildCreateTrigger splits apart on create. Edit and both delete methods first fetch the trigger
 * by id and return false when it is not found.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using Codice.CM.Common;
using Codice.CM.Interfaces;
using Codice.CM.Server;
using Codice.CM.Triggers;
using Codice.Utils;
using WebAdmin.CloudApi.Models.Requests;
using WebAdmin.CloudApi.Models.Responses;
using WebAdmin.WebApi.Controllers.Queries;

using TriggerInfo = Codice.CM.Common.TriggerInfo;
using TriggerProcess = Codice.CM.Triggers.TriggerProcess;

namespace WebAdmin.CloudApi.Controllers.Triggers
{
    public class TriggersQuery : ITriggersQuery
    {
        List<CloudApi.Models.Responses.TriggerInfo> ITriggersQuery.GetAll(string organization,
            RepositoryType repositoryType, PlasticPipe.Server.PlasticMethodCall methodCall, SEID seid)
        {
            uint orgId = Organizations.GetOrganizationIdFromName(
                Organizations.GetIfConfigured(), organization);

            // With no SEID passed in, the SEID returned by GetAdminSeid for this organization is
            // used for every later call in the method.
            SEID admin = seid ?? GetAdminSeid(organization, orgId, methodCall);

            TriggerInfo[] triggers = AuthenticatedCall.RunForOrganization(organization, admin, methodCall,
                () =>
                {
                    return GetTriggerHandler().GetFullTriggerList(orgId,
                        repositoryType, Constants.IMPLICIT_TRANSACTION, admin,
                        CmEnvironment.MachineName);
                });

            // Each server trigger is mapped one to one, so the list keeps the server's order and
            // count.
            return triggers.Select(MapServerToApi).ToList();
        }

        CloudApi.Models.Responses.TriggerInfo ITriggersQuery.GetOne(string organization, long id,
            PlasticPipe.Server.PlasticMethodCall methodCall, SEID seid)
        {
            uint orgId = Organizations.GetOrganizationIdFromName(
                Organizations.GetIfConfigured(), organization);

            SEID admin = seid ?? GetAdminSeid(organization, orgId, methodCall);

            TriggerInfo trigger = AuthenticatedCall.RunForOrganization(organization, admin,
                methodCall, () =>
                {
                    return GetTriggerHandler().GetTriggerById(orgId, id, Constants.IMPLICIT_TRANSACTION,
                        admin, CmEnvironment.MachineName);
                });

            // MapServerToApi turns a null lookup result into null, so an unknown id reaches the
            // caller as null and not as an exception.
            return MapServerToApi(trigger);
        }

        bool ITriggersQuery.Edit(string organization, long id, EditTriggerRequest editRequest,
            PlasticPipe.Server.PlasticMethodCall methodCall, SEID seid)
        {
            uint orgId = Organizations.GetOrganizationIdFromName(
                Organizations.GetIfConfigured(), organization);

            // The handler is fetched once so that the lookup and the update go through the same
            // instance.
            IServerTriggerHandler triggerHandler = GetTriggerHandler();

            SEID admin = seid ?? GetAdminSeid(organization, orgId, methodCall);

            TriggerInfo targetTrigger = AuthenticatedCall.RunForOrganization(organization, admin,
                methodCall, () =>
                {
                    return triggerHandler.GetTriggerById(orgId, id, Constants.IMPLICIT_TRANSACTION,
                        admin, CmEnvironment.MachineName);
                });

            // An unknown id is reported as false before the request is looked at.
            if (targetTrigger == null)
                return false;

            // A null request counts as a successful edit that never touches the server.
            if (editRequest == null)
                return true;

            TriggerInfo updatedTrigger = BuildUpdatedTrigger(targetTrigger, editRequest);

            // The update runs in a second authenticated call. It returns true unless the handler
            // throws.
            return AuthenticatedCall.RunForOrganization(organization, admin, methodCall,
                () =>
                {
                    triggerHandler.UpdateTrigger(orgId, updatedTrigger, Constants.IMPLICIT_TRANSACTION,
                        admin, CmEnvironment.MachineName);

                    return true;
                });
        }

        CloudApi.Models.Responses.TriggerInfo ITriggersQuery.Create(string organization,
            CreateTriggerRequest newTrigger, PlasticPipe.Server.PlasticMethodCall methodCall, SEID seid)
        {
            uint orgId = Organizations.GetOrganizationIdFromName(
                Organizations.GetIfConfigured(), organization);

            SEID admin = seid ?? GetAdminSeid(organization, orgId, methodCall);

            TriggerInfo newServerTrigger = AuthenticatedCall.RunForOrganization(organization, admin,
                methodCall, () =>
                {
                    // BuildCreateTrigger runs inside the lambda, so errors from parsing the
                    // request's Type are raised from within RunForOrganization.
                    return GetTriggerHandler().CreateTrigger(orgId,
                        BuildCreateTrigger(newTrigger), Constants.IMPLICIT_TRANSACTION,
                        admin, CmEnvironment.MachineName);
                });

            return MapServerToApi(newServerTrigger);
        }

        bool ITriggersQuery.Delete(string organization, long id,
            PlasticPipe.Server.PlasticMethodCall methodCall, SEID seid)
        {
            uint orgId = Organizations.GetOrganizationIdFromName(
                Organizations.GetIfConfigured(), organization);

            IServerTriggerHandler triggerHandler = GetTriggerHandler();

            SEID admin = seid ?? GetAdminSeid(organization, orgId, methodCall);

            TriggerInfo trigger = AuthenticatedCall.RunForOrganization(organization, admin,
                methodCall, () =>
                {
                    return triggerHandler.GetTriggerById(orgId, id, Constants.IMPLICIT_TRANSACTION,
                        admin, CmEnvironment.MachineName);
                });

            // Only a trigger found by id is deleted. The fetched object, not the id, is passed to
            // DeleteTrigger.
            if (trigger == null)
                return false;

            return AuthenticatedCall.RunForOrganization(organization, admin, methodCall,
                () =>
                {
                    triggerHandler.DeleteTrigger(orgId, trigger, Constants.IMPLICIT_TRANSACTION,
                        admin, CmEnvironment.MachineName);
                    return true;
                });
        }

        /// <summary>
        /// Checks run in order: empty path, not a webtrigger, email webtrigger (delegated to
        /// ValidateEmailWebtrigger), then the payload must parse as an absolute URI. A relative
        /// payload such as "hooks/build" fails with an "Invalid URI" message.
        /// </summary>
        bool ITriggersQuery.TryValidateWebtriggerPath(string path, out string errorMessage)
        {
            if (string.IsNullOrEmpty(path))
            {
                errorMessage = "Invalid empty trigger path.";
                return false;
            }

            if (!TriggerProcess.IsWebTrigger(path))
            {
                errorMessage = "Only webtriggers are allowed in Cloud Servers.";
                return false;
            }

            string payload = TriggerProcess.ExtractPayload(path);

            if (TriggerProcess.IsEmailWebTrigger(path))
                return ValidateEmailWebtrigger.FromPayload(payload, out errorMessage);

            if (!Uri.TryCreate(payload, UriKind.Absolute, out _))
            {
                errorMessage = $"Invalid URI: {payload}";
                return false;
            }

            // On success the message is empty, never null.
            errorMessage = string.Empty;
            return true;
        }

        /// <summary>
        /// Deletes every trigger of the same repository type whose Path and normalized Filter equal
        /// those of the trigger with this id, the trigger itself included. It returns false only
        /// when the id is not found.
        /// </summary>
        bool ITriggersQuery.DeleteByFilterAndPath(string organization, long id,
            PlasticPipe.Server.PlasticMethodCall methodCall, SEID seid)
        {
            uint orgId = Organizations.GetOrganizationIdFromName(
                Organizations.GetIfConfigured(), organization);

            IServerTriggerHandler triggerHandler = GetTriggerHandler();

            SEID admin = seid ?? GetAdminSeid(organization, orgId, methodCall);

            TriggerInfo trigger = AuthenticatedCall.RunForOrganization(organization, admin,
                methodCall, () =>
                {
                    return triggerHandler.GetTriggerById(orgId, id, Constants.IMPLICIT_TRANSACTION,
                        admin, CmEnvironment.MachineName);
                });

            if (trigger == null)
                return false;

            // The list is read with the found trigger's RepositoryType, so triggers of other
            // repository types are never matched.
            TriggerInfo[] triggers = AuthenticatedCall.RunForOrganization(organization, admin,
                methodCall, () =>
                {
                    return triggerHandler.GetFullTriggerList(orgId,
                        trigger.RepositoryType, Constants.IMPLICIT_TRANSACTION, admin,
                        CmEnvironment.MachineName);
                });

            // Filters are compared after the "rep:*" wildcard is removed, so "branch:main,rep:*"
            // and "branch:main" match each other.
            string triggerFilter = UniformizeRepFilter(trigger.Filter);

            // string.Equals is ordinal and case-sensitive here, so paths that differ only in case
            // are kept.
            List<TriggerInfo> triggersToDelete = triggers.Where(existingTrigger =>
                string.Equals(existingTrigger.Path, trigger.Path) &&
                string.Equals(UniformizeRepFilter(existingTrigger.Filter), triggerFilter)).ToList();

            return AuthenticatedCall.RunForOrganization(organization, admin, methodCall,
                () =>
                {
                    // All matching triggers are deleted one by one within a single authenticated
                    // call.
                    foreach (TriggerInfo triggerToDelete in triggersToDelete)
                    {
                        triggerHandler.DeleteTrigger(orgId, triggerToDelete, 
                            Constants.IMPLICIT_TRANSACTION, admin, CmEnvironment.MachineName);
                    }
                    return true;
                });
        }

        /// <summary>
        /// Removes the "rep:*" wildcard from a filter so that filters with and without it compare
        /// equal.
        /// </summary>
        private static string UniformizeRepFilter(string triggerFilter)
        {
            // Filters without the wildcard are returned unchanged.
            if (!triggerFilter.Contains("rep:*"))
                return triggerFilter;

            // The comma-prefixed form is removed first, so a trailing ",rep:*" leaves no dangling
            // comma. A lone "rep:*" becomes an empty string.
            triggerFilter = triggerFilter.Replace(
                ",rep:*",
                string.Empty);
            triggerFilter = triggerFilter.Replace(
                "rep:*",
                string.Empty);

            return triggerFilter;
        }

        static IServerTriggerHandler GetTriggerHandler()
        {
            ServiceGarage garage = ServiceGarage.Get();

            // The service is found by name and cast directly, so a service registered under this
            // name with another type throws InvalidCastException.
            return (IServerTriggerHandler)garage.FindExternalService("TriggerHandler");
        }

        private static SEID GetAdminSeid(string organization, uint orgId, PlasticPipe.Server.PlasticMethodCall methodCall)
        {
            // The owner lookup runs as EVERYBODY_SEID, because no SEID for the organization is
            // known yet at this point.
            return AuthenticatedCall.RunForOrganization(organization, 
                SEIDConsts.EVERYBODY_SEID, methodCall,
                () =>
                {
                    return Codice.CM.Data.DataQueryFactory.GetOwnerQuery().GetRepositoryServerOwner(orgId);
                });
        }

        private static CloudApi.Models.Responses.TriggerInfo MapServerToApi(TriggerInfo trigger)
        {
            // Null in gives null out, so callers can pass lookup results straight through.
            if (trigger == null)
                return null;

            // Type is built as "EventType-Type" from the two enum names. BuildCreateTrigger splits
            // this same hyphenated form when a trigger is created.
            return new CloudApi.Models.Responses.TriggerInfo()
            {
                Id = trigger.Id,
                Name = trigger.Name,
                Type = $"{trigger.EventType}-{trigger.Type}",
                Position = trigger.Position,
                Path = trigger.Path,
                Filter = trigger.Filter,
                RepositoryType = trigger.RepositoryType.ToString()
            };
        }

        /// <summary>
        /// Id, EventType, Type, Owner and RepositoryType are always copied from the stored trigger.
        /// Name and Path are replaced only by non-empty values. Position and Filter are replaced by
        /// any non-null value, so an empty Filter clears the stored filter.
        /// </summary>
        private static TriggerInfo BuildUpdatedTrigger(
            TriggerInfo targetTrigger,
            EditTriggerRequest editRequest)
        {
            return new TriggerInfo()
            {
                Id = targetTrigger.Id,
                EventType = targetTrigger.EventType,
                Type = targetTrigger.Type,
                Owner = targetTrigger.Owner,
                RepositoryType = targetTrigger.RepositoryType,
                Name = GetStringWithDefault(editRequest.Name, targetTrigger.Name),
                Position = editRequest.Position ?? targetTrigger.Position,
                Path = GetStringWithDefault(editRequest.Path, targetTrigger.Path),
                Filter = editRequest.Filter ?? targetTrigger.Filter,
            };
        }

        private static string GetStringWithDefault(string requested, string defaultValue)
        {
            // Both null and empty requested values fall back to the default.
            return string.IsNullOrEmpty(requested) ? defaultValue : requested;
        }

        private static TriggerInfo BuildCreateTrigger(CreateTriggerRequest addRequest)
        {
            // Type must have the form "eventtype-triggertype". With fewer than two parts,
            // triggerTypes[1] throws IndexOutOfRangeException, and any parts after the second are
            // ignored.
            string[] triggerTypes = addRequest.Type.Split('-');

            TriggerInfo targetTrigger = new TriggerInfo();

            // Parsing ignores case, and Enum.Parse throws ArgumentException for a name that
            // matches no member.
            targetTrigger.EventType = (EnumTriggerEventType)Enum.Parse(typeof(EnumTriggerEventType), triggerTypes[0], true);
            targetTrigger.Type = (EnumTriggerType)Enum.Parse(typeof(EnumTriggerType), triggerTypes[1], true);
            targetTrigger.Name = addRequest.Name;
            targetTrigger.Path = addRequest.Path;
            targetTrigger.Filter = addRequest.Filter;
            // A missing or empty RepositoryType defaults to VCS. Any other value is parsed
            // case-insensitively and throws if it is unknown.
            targetTrigger.RepositoryType = string.IsNullOrEmpty(addRequest.RepositoryType) ?
                RepositoryType.VCS : Enum.Parse<RepositoryType>(addRequest.RepositoryType, true);

            return targetTrigger;
        }
    }
}
