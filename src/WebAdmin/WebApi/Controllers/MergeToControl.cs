/*
 * Turns a web merge-to request into a server-side merge. GetMergeSource resolves the source
 * (branch, changeset, label or shelve) to a changeset id and the destination branch to its id and
 * head changeset, then builds the merge option flags. DoMerge runs the merge under the caller's
 * organization and session and, unless the merge creates a shelve, runs the after triggers tied to
 * the same guid. CmException failures during the merge are mapped by message key to response
 * statuses; MergeTo turns every other exception into an Error status carrying the exception
 * message. CanTakePlace separately checks the organization's merge rules for a branch-to-branch
 * merge.
 */
using System;
using System.Linq;

using Codice.CM.Common;
using Codice.CM.Interfaces;
using Codice.CM.Server;
using Codice.CM.Server.Merge;
using Codice.CM.Server.MergeRules;
using PlasticPipe.Server;
using WebAdmin.WebApi.Controllers.Queries;
using WebAdmin.WebApi.Responses;

using WebAdmin.WebApi.Requests;
using Codice.CM.Server.Triggers;

namespace WebAdmin.WebApi.Controllers
{
    internal static class MergeToControl
    {
        /// <summary>
        /// Never throws. Lookup failures from GetMergeSource, an unsupported encryption type, and
        /// any non-CmException escaping DoMerge all end in the catch below as an Error status with
        /// the exception message, so a missing branch reports Error rather than a mapped status.
        /// </summary>
        internal static MergeToResponse MergeTo(
            string organization,
            RepositoryInfo repInfo,
            MergeToRequest request,
            SEID seid,
            PlasticMethodCall methodCall)
        {
            try
            {
                MergeSource mergeSource = GetMergeSource(organization, repInfo, request, seid, methodCall);
                // The encryption settings are built only after the source and destination resolve.
                // An unknown encryption type therefore surfaces only for otherwise valid requests.
                return DoMerge(organization, mergeSource, request.Comment, BuildEncryptionInfo(request.Encryption, request.EncryptionPassword), seid, methodCall);
            }
            catch (Exception ex)
            {
                MergeToResponse result = new MergeToResponse();
                result.Status = MergeToResultStatus.Error;
                result.Message = ex.Message;
                return result;
            }
        }

        /// <summary>
        /// The password decides whether encryption happens at all. A null or empty password returns
        /// null whatever the type. A password without a type defaults to Aes128. Type None disables
        /// encryption even when a password is given. Example: type Aes192 with password "pw" gives
        /// Aes192 settings; type Aes256 with an empty password gives null.
        /// </summary>
        static EncryptionSettings BuildEncryptionInfo(
            MergeToRequest.EncryptionType? encryptionType,
            string encryptionPassword)
        {
            if (string.IsNullOrEmpty(encryptionPassword))
                return null;

            if (!encryptionType.HasValue)
                return new EncryptionSettings(EnumCompressionType.Aes128, encryptionPassword);

            switch (encryptionType.Value)
            {
                case MergeToRequest.EncryptionType.None:
                    return null;
                case MergeToRequest.EncryptionType.Aes256:
                    return new EncryptionSettings(EnumCompressionType.Aes256, encryptionPassword);
                case MergeToRequest.EncryptionType.Aes192:
                    return new EncryptionSettings(EnumCompressionType.Aes192, encryptionPassword);
                case MergeToRequest.EncryptionType.Aes128:
                    return new EncryptionSettings(EnumCompressionType.Aes128, encryptionPassword);
                // Reached only by an enum value outside the named members, such as an integer
                // cast. The exception is caught by MergeTo.
                default:
                    throw new NotSupportedException($"Encryption type {encryptionType} is not supported.");
            }
        }

        static MergeToResponse DoMerge(
            string organization, 
            MergeSource mergeSource, 
            string comment,
            EncryptionSettings encryptionSettings,
            SEID seid, 
            PlasticMethodCall methodCall)
        {
            // One guid links the merge call to the after-trigger run below, so both refer to the
            // same operation. Shelve-creating merges pass Guid.Empty instead and return before the
            // after triggers.
            Guid triggersGuid = Guid.NewGuid();
            bool bIsShelveMergeTo = IsShelveResult(mergeSource.mergeOptions);
            try
            {
                // The organization id is resolved from its name inside the lambda, so the lookup
                // runs in the same authenticated call as the merge.
                MergeToResult mergeToResult = AuthenticatedCall.RunForOrganization(organization, seid, methodCall,
                    () => GetItemHandler().InternalMergeToWithEncryption(
                        Codice.CM.Server.Organizations.GetOrganizationIdFromName(
                            Codice.CM.Server.Organizations.GetIfConfigured(), organization), mergeSource, comment,
                            bIsShelveMergeTo ? Guid.Empty : triggersGuid,
                            encryptionSettings, Constants.IMPLICIT_TRANSACTION, seid, Codice.CM.Common.CmEnvironment.MachineName));

                // The response is built before the after triggers run. If ExecuteAfterTrigger
                // throws a CmException, the catch below returns the exception-derived response
                // instead, although the merge has already run.
                MergeToResponse mergeToResponse = GetResponseFromMergeToResult(mergeToResult, bIsShelveMergeTo);

                if (bIsShelveMergeTo)
                    return mergeToResponse;

                AuthenticatedCall.RunForOrganization(organization, seid, methodCall,
                    () => GetTriggerHandler().ExecuteAfterTrigger(
                        Codice.CM.Server.Organizations.GetOrganizationIdFromName(
                            Codice.CM.Server.Organizations.GetIfConfigured(), organization),
                        triggersGuid, Constants.IMPLICIT_TRANSACTION, seid, Codice.CM.Common.CmEnvironment.MachineName));

                return mergeToResponse;
            }
            catch (CmException e)
            {
                // Only CmException is handled here. Other exceptions, such as the
                // NotSupportedException from an unknown merge status, propagate to MergeTo.
                return GetResponseFromException(e);
            }
        }

        /// <summary>
        /// Blank branch names, or names that ObjectFinder cannot resolve, yield the
        /// NotInitializedCorrectly result instead of an exception. The controller relies on that
        /// value to tell bad input from a rule verdict. The merge rules are read for the whole
        /// organization, not per repository.
        /// </summary>
        internal static MergeToAllowedResponse CanTakePlace(
            string organization, RepositoryInfo repInfo, string sourceBranch, string destinationBranch,
            SEID seid, PlasticMethodCall methodCall)
        {
            if (string.IsNullOrWhiteSpace(sourceBranch) || string.IsNullOrWhiteSpace(destinationBranch))
                return BuildInvalidParamsMergeAllowedResponse();

            MergeRuleOperations mergeRuleOperations = new MergeRuleOperations(GetAttributeHandler(), GetItemHandler());

            IStoreMergeRules mergeStore = StoreMergeRulesService.Get();
            MergeRule[] rules = mergeStore.Read(organization);
            BranchInfo src = ObjectFinder.FindBranch(organization, repInfo.Id, sourceBranch, seid, methodCall);
            BranchInfo dst = ObjectFinder.FindBranch(organization, repInfo.Id, destinationBranch, seid, methodCall);

            if (src == null || dst == null)
                return BuildInvalidParamsMergeAllowedResponse();

            CheckMerge.Result result = AuthenticatedCall.RunForOrganization(organization, seid, methodCall,
                () => CheckMerge.CanTakePlace(
                           Codice.CM.Server.Organizations.GetOrganizationIdFromName(
                               Codice.CM.Server.Organizations.GetIfConfigured(),organization),
                           repInfo, src, dst, rules,
                           Constants.IMPLICIT_TRANSACTION, seid, Codice.CM.Common.CmEnvironment.MachineName, mergeRuleOperations));

            // Result carries the enum name as text, for example "OK". Callers compare it against
            // CheckMerge.Result values converted with ToString.
            return new MergeToAllowedResponse()
            {
                Result = result.ToString()
            };
        }

        static MergeToAllowedResponse BuildInvalidParamsMergeAllowedResponse()
        {
            return new MergeToAllowedResponse()
            {
                Result = CheckMerge.Result.NotInitializedCorrectly.ToString()
            };
        }

        static MergeToResponse GetResponseFromException(CmException ex)
        {
            MergeToResponse mergeToResponse = new MergeToResponse();
            mergeToResponse.Message = ex.Message;
            mergeToResponse.Status = GetResponseStatusFromExceptionKey(ex.KeyMessage);

            return mergeToResponse;
        }

        /// <summary>
        /// Both destination-related keys collapse to DestinationChanges. Any unlisted key,
        /// including null, becomes Error.
        /// </summary>
        static MergeToResultStatus GetResponseStatusFromExceptionKey(string keyMessage)
        {
            switch (keyMessage)
            {
                case "MERGE_DST_CHANGES_NOT_ALLOWED":
                    return MergeToResultStatus.DestinationChanges;
                case "MERGE_NEEDED":
                    return MergeToResultStatus.DestinationChanges;
                case "MERGE_TO_FOUND_CONFLICTS":
                    return MergeToResultStatus.Conflicts;
                default:
                    return MergeToResultStatus.Error;
            }
        }

        /// <summary>
        /// For shelve results the sign of every reported id is flipped. For example, 12 becomes -12
        /// and -12 becomes 12. The xlink ids below receive the same treatment.
        /// </summary>
        static MergeToResponse GetResponseFromMergeToResult(MergeToResult mergeToResult, bool isShelved)
        {
            MergeToResponse response = new MergeToResponse();

            response.Status = GetResponseStatusFromMergeResult(mergeToResult.MergeResult);
            response.ChangesetNumber = (int)mergeToResult.CreatedChangesetId;
            if (isShelved)
                response.ChangesetNumber = -response.ChangesetNumber;

            // A null or empty xlink list leaves XlinkChangesets unset in the response rather than
            // an empty list.
            if (mergeToResult.CreatedChangetIdsForXlinks == null ||
                mergeToResult.CreatedChangetIdsForXlinks.Count == 0)
                return response;

            response.XlinkChangesets = mergeToResult.CreatedChangetIdsForXlinks.Select(
                x => new MergeToXlinkChangeset()
                {
                    RepositoryName = x.RepositoryName,
                    ChangesetId = isShelved ? -x.ChangesetId : x.ChangesetId,
                }).ToList();

            return response;
        }

        /// <summary>
        /// AncestorCalculated counts as OK only when a conflicts object exists; a null
        /// ResultConflicts is reported as MergeNotNeeded. Any unlisted status throws, and MergeTo
        /// turns that into an Error response.
        /// </summary>
        static MergeToResultStatus GetResponseStatusFromMergeResult(MergeResult mergeResult)
        {
            switch (mergeResult.ResultStatus)
            {
                case MergeResultStatus.AncestorCalculated:
                    if (mergeResult.ResultConflicts != null)
                        return MergeToResultStatus.OK;

                    return MergeToResultStatus.MergeNotNeeded;
                case MergeResultStatus.MergeNotNeeded:
                case MergeResultStatus.MergeNotNeededAlreadyConnected:
                    return MergeToResultStatus.MergeNotNeeded;
                case MergeResultStatus.AncestorNotFound:
                case MergeResultStatus.NotConnected:
                    return MergeToResultStatus.AncestorNotFound;
                case MergeResultStatus.MergeToResultMergeNeeded:
                    return MergeToResultStatus.MultipleHeads;
                default:
                    throw new NotSupportedException("Unsupported merge status " + mergeResult.ResultStatus.ToString());
            }
        }

        /// <summary>
        /// Also used by the controller's Report endpoint, so a dry run and a real merge resolve
        /// source, destination and options identically. Each lookup throws a CmException when its
        /// object is not found.
        /// </summary>
        internal static MergeSource GetMergeSource(string organization, RepositoryInfo repInfo, MergeToRequest request, SEID seid, PlasticMethodCall methodCall)
        {
            MergeSource mergeSource = new MergeSource();
            mergeSource.repInfo = repInfo;

            // The C# overload below takes the source type and name and returns only a changeset
            // id.
            mergeSource.srcCsetId = GetMergeSource(organization, repInfo.Id, request.SourceType, request.Source, seid, methodCall);

            FillMergeDestination(
                organization,
                repInfo.Id, request.Destination, seid, methodCall, mergeSource);

            mergeSource.mergeOptions = GetMergeOptions(request);

            return mergeSource;
        }

        static void FillMergeDestination(
            string organization,
            RepId repId,
            string destination, SEID seid, PlasticMethodCall methodCall, MergeSource mergeSource)
        {
            BranchInfo brDstInfo = GetBranchInfo(
                organization, repId, destination, seid, methodCall);

            mergeSource.dstBrId = brDstInfo.Id;
            // The destination is fixed at the branch's head changeset at the moment of resolution.
            mergeSource.dstCsetId = brDstInfo.Changeset;
        }

        /// <summary>
        /// Branches and labels resolve to the changeset they point at. Changesets and shelves
        /// resolve to the id of the changeset found. Unknown source types throw.
        /// </summary>
        static long GetMergeSource(string organization, RepId repId,
            MergeToSourceType sourceType, string source, SEID seid, PlasticMethodCall methodCall)
        {
            switch (sourceType)
            {
                case MergeToSourceType.Branch:
                    return GetBranchInfo(organization, repId, source, seid, methodCall).Changeset;
                case MergeToSourceType.Changeset:
                    return GeChangesetInfo(organization, repId, source, seid, methodCall).ChangesetId;
                case MergeToSourceType.Label:
                    return GetLabelInfo(organization, repId, source, seid, methodCall).Changeset;
                case MergeToSourceType.Shelve:
                    return GetShelveInfo(organization, repId, source, seid, methodCall).ChangesetId;
                default:
                    throw new NotSupportedException("Not supported source type " + sourceType.ToString());
            }
        }

        static BranchInfo GetBranchInfo(string organization, RepId repId, string brName, SEID seid, PlasticMethodCall methodCall)
        {
            BranchInfo result = ObjectFinder.FindBranch(organization, repId, brName, seid, methodCall);
            if (result == null)
                throw new CmException("BR_NOT_FOUND", brName);

            return result;
        }

        static ChangesetInfo GeChangesetInfo(string organization, RepId repId, string cset, SEID seid, PlasticMethodCall methodCall)
        {
            long changesetId;
            // Rejects non-numeric text and negative numbers; "0" passes on to the lookup.
            if (!long.TryParse(cset, out changesetId) || changesetId < 0)
                throw new CmException("CHANGESET_DOESNTEXIST", cset);

            ChangesetInfo result = ObjectFinder.FindChangeset(organization, repId, changesetId, seid, methodCall);
            if (result == null)
                throw new CmException("CHANGESET_DOESNTEXIST", cset);

            return result;
        }

        static MarkerInfo GetLabelInfo(string organization, RepId repId, string lbName, SEID seid, PlasticMethodCall methodCall)
        {
            MarkerInfo result = ObjectFinder.FindLabel(organization, repId, lbName, seid, methodCall);
            if (result == null)
                throw new CmException("LABEL_DOESNTEXIST", lbName);

            return result;
        }

        static ChangesetInfo GetShelveInfo(string organization, RepId repId, string shelve, SEID seid, PlasticMethodCall methodCall)
        {
            long changesetId;
            // Shelve numbers below 2 are rejected. The lookup uses the negated number, so "7"
            // searches for changeset -7 and "1" fails without a lookup.
            if (!long.TryParse(shelve, out changesetId) || changesetId < 2)
                throw new CmException("SHELVE_DOESNTEXIST", shelve);

            ChangesetInfo result = ObjectFinder.FindChangeset(organization, repId, -changesetId, seid, methodCall);
            if (result == null)
                throw new CmException("SHELVE_DOESNTEXIST", shelve);

            return result;
        }

        /// <summary>
        /// Recursive, StartingMerge and SolveConflictsInServer are set in every case. A shelve
        /// source adds ApplyInWorkspace instead of CheckoutChanges. Example: branch source,
        /// CreateShelve true, SkipMergeRulesCheckCreatingShelve true, EnsureNoDstChanges null gives
        /// the base flags plus CheckoutChanges, CreateShelve and SkipMergeRulesCheck.
        /// </summary>
        static MergeOptions GetMergeOptions(MergeToRequest request)
        {
            MergeOptions result = MergeOptions.Recursive | MergeOptions.StartingMerge | MergeOptions.SolveConflictsInServer;

            result |= request.SourceType == MergeToSourceType.Shelve ?
                MergeOptions.ApplyInWorkspace :
                MergeOptions.CheckoutChanges;

            // Nullable flags count only when explicitly true. SkipMergeRulesCheckCreatingShelve is
            // ignored unless CreateShelve is set.
            if (request.CreateShelve == true)
            {
                if (request.SourceType == MergeToSourceType.Shelve)
                    throw new NotSupportedException("Shelve cannot be created from a shelve source");
                result |= MergeOptions.CreateShelve;

                if (request.SkipMergeRulesCheckCreatingShelve == true)
                    result |= MergeOptions.SkipMergeRulesCheck;
            }

            if (request.EnsureNoDstChanges == true)
                result |= MergeOptions.EnsureNoDstChanges;

            return result;
        }

        /// <summary>
        /// This flag drives both the Guid.Empty trigger id and the sign flip of reported changeset
        /// ids.
        /// </summary>
        static bool IsShelveResult(MergeOptions options)
        {
            return MergeOptionsChecker.IsOptionSet(options, MergeOptions.CreateShelve);
        }

        /// <summary>
        /// The handler is fetched by name from the service registry on every call. The direct cast
        /// throws if the registered object does not implement the interface.
        /// </summary>
        static IServerItemHandler GetItemHandler()
        {
            var handler = Codice.CM.Server.ServiceGarage.Get()
                .FindExternalService("ItemHandler");
            return (IServerItemHandler)handler;
        }

        static IServerTriggerHandler GetTriggerHandler()
        {
            var handler = Codice.CM.Server.ServiceGarage.Get()
                .FindExternalService("TriggerHandler");
            return (IServerTriggerHandler)handler;
        }

        static IServerAttributeHandler GetAttributeHandler()
        {
            var handler = Codice.CM.Server.ServiceGarage.Get()
                .FindExternalService("AttributeHandler");
            return (IServerAttributeHandler)handler;
        }
    }
}
