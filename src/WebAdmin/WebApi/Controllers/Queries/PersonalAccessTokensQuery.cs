/*
 * Serves the web API's personal access token operations for one organization: listing, creating,
 * revealing and revoking tokens, and reading or editing the allowlist of users and groups. Each
 * operation turns the organization name into its numeric id and runs the security handler call
 * inside AuthenticatedCall.RunForOrganization with the caller's SEID and method call. The injected
 * name resolver converts between SEIDs and display names on both sides of those calls. When a name
 * cannot be resolved, the raw SEID data is returned in its place. The security handler is fetched
 * from ServiceGarage on each use rather than held as state.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Claims;

using Codice.CM.Common;
using Codice.CM.Interfaces;
using Codice.CM.Server;
using Codice.Utils;
using Microsoft.AspNetCore.Http;
using PlasticPipe.Server;
using WebAdmin.WebApi.Models;

using ListAccessTokensOptions = WebAdmin.WebApi.Models.ListAccessTokensOptions;

namespace WebAdmin.WebApi.Controllers.Queries
{
    public class PersonalAccessTokensQuery : IPersonalAccessTokensQuery
    {
        /// <summary>
        /// The resolver is used by listing, creation and both allowlist operations; reveal and
        /// revoke return no names and never touch it.
        /// </summary>
        public PersonalAccessTokensQuery(ISeidNameResolver seidNameResolver)
        {
            mSeidNameResolver = seidNameResolver;
        }

        List<PersonalAccessTokenModel> IPersonalAccessTokensQuery.GetTokens(
            string organization, ListAccessTokensOptions options, SEID seid, PlasticMethodCall methodCall)
        {
            // The organization id is looked up before the authenticated call, so a failing lookup
            // stops the request before any security handler work.
            uint orgId = Organizations.GetOrganizationIdFromName(
                Organizations.GetIfConfigured(), organization);

            Codice.CM.Common.ListAccessTokensOptions coreListOptions;
            // Maps the web API enum onto the core enum of the same name; any other value, such as
            // an integer cast to the enum, throws before any server call is made.
            switch (options)
            {
                case ListAccessTokensOptions.OnlyCurrentUser:
                    coreListOptions = Codice.CM.Common.ListAccessTokensOptions.OnlyCurrentUser;
                    break;
                case ListAccessTokensOptions.AllUsers:
                    coreListOptions = Codice.CM.Common.ListAccessTokensOptions.AllUsers;
                    break;
                default:
                    throw new ArgumentOutOfRangeException(nameof(options));
            }

            return AuthenticatedCall.RunForOrganization(organization, seid,
                methodCall, () =>
                {
                    List<AccessTokenInfo> tokens = GetSecurityHandler().ListAccessTokens(
                        orgId, coreListOptions, seid, CmEnvironment.MachineName);

                    // One owner may hold several tokens, so the same SEID can repeat here; all
                    // owners are resolved together in a single batch call.
                    IEnumerable<SEID> tokenSeids = tokens.Select(t => t.Owner);

                    Dictionary<SEID, string> resolvedSeids = mSeidNameResolver.ResolveSeidNames(
                        organization, tokenSeids);

                    // An owner missing from the resolved dictionary falls back to its raw SEID
                    // data, so every token still gets an Owner value.
                    return tokens.Select(t => new PersonalAccessTokenModel
                    {
                        Id = t.Id,
                        Owner = resolvedSeids.TryGetValue(t.Owner, out string ownerName) ? ownerName : t.Owner.Data,
                        Description = t.Description,
                        CreatedAt = t.UtcTimeStamp,
                        ValidUntil = t.ExpirationUtcTimeStamp,
                        LastSeen = t.LastUseUtcTimeStamp,
                    }).ToList();
                });
        }

        PersonalAccessTokenModel IPersonalAccessTokensQuery.CreateToken(
            string organization, string description, TimeSpan? lifetime, SEID seid, PlasticMethodCall methodCall)
        {
            uint orgId = Organizations.GetOrganizationIdFromName(
                Organizations.GetIfConfigured(), organization);

            return AuthenticatedCall.RunForOrganization(organization, seid, methodCall, () =>
            {
                AccessTokenInfo tokenInfo = GetSecurityHandler().CreateAccessToken(
                    orgId, description, lifetime, seid, CmEnvironment.MachineName);

                // The owner shown is resolved from the requesting SEID, not from tokenInfo.Owner,
                // so it always names the caller.
                string ownerName = mSeidNameResolver.ResolveSeidName(organization, seid);

                return new PersonalAccessTokenModel
                {
                    Id = tokenInfo.Id,
                    Owner = ownerName,
                    Description = tokenInfo.Description,
                    CreatedAt = tokenInfo.UtcTimeStamp,
                    ValidUntil = tokenInfo.ExpirationUtcTimeStamp,
                    LastSeen = tokenInfo.LastUseUtcTimeStamp,
                };
            });
        }

        string IPersonalAccessTokensQuery.RevealToken(
            string organization, Guid tokenId, SEID seid, PlasticMethodCall methodCall)
        {
            // Unlike listing and creation, the organization id is resolved inside the lambda here;
            // the handler returns a SEID, and only its Password field goes back to the client as
            // the token string.
            SEID secureSeid = AuthenticatedCall.RunForOrganization(
                organization, seid, methodCall,() =>
                    GetSecurityHandler().RevealAccessToken(
                        Organizations.GetOrganizationIdFromName(
                            Organizations.GetIfConfigured(), organization),
                        tokenId,
                        seid,
                        CmEnvironment.MachineName));
            return secureSeid.Password;
        }

        void IPersonalAccessTokensQuery.RevokeToken(
            string organization, Guid tokenId, SEID seid, PlasticMethodCall methodCall)
        {
            // Revocation returns nothing, so the caller learns of failure only through an
            // exception.
            AuthenticatedCall.RunForOrganization(organization, seid, methodCall, () =>
                GetSecurityHandler().RevokeAccessToken(
                    Organizations.GetOrganizationIdFromName(
                        Organizations.GetIfConfigured(), organization),
                    tokenId,
                    seid,
                    CmEnvironment.MachineName));
        }

        (List<string> UsersAllowed, List<string> GroupsAllowed) IPersonalAccessTokensQuery.GetAllowlist(
            string organization, SEID seid, PlasticMethodCall methodCall)
        {
            uint orgId = Organizations.GetOrganizationIdFromName(
                Organizations.GetIfConfigured(), organization);

            // A HashSet keeps each allowlist SEID once and lets resolved entries be removed from
            // it as they are matched below.
            var seidsInAllowlist = AuthenticatedCall.RunForOrganization(organization, seid,
                methodCall, () =>
                    new HashSet<SEID>(GetSecurityHandler().GetAccessTokenAllowlist(
                        orgId, seid, CmEnvironment.MachineName)));

            Dictionary<SEID, string> resolvedSeids = mSeidNameResolver.ResolveSeidNames(
                organization, seidsInAllowlist);

            var users = new List<string>();
            var groups = new List<string>();
            foreach (var seidNamePair in resolvedSeids)
            {
                // Removing each resolved SEID leaves only unresolved ones in the set, so the next
                // loop adds each SEID to exactly one list.
                seidsInAllowlist.Remove(seidNamePair.Key);
                if (seidNamePair.Key.IsGroup)
                    groups.Add(seidNamePair.Value);
                else
                    users.Add(seidNamePair.Value);
            }
            // SEIDs that could not be resolved to names are listed by their raw data
            foreach (SEID unresolvedSeid in seidsInAllowlist)
            {
                if (unresolvedSeid.IsGroup)
                    groups.Add(unresolvedSeid.Data);
                else
                    users.Add(unresolvedSeid.Data);
            }

            return (users, groups);
        }

        (List<string> UsersAllowed, List<string> GroupsAllowed) IPersonalAccessTokensQuery.ModifyAllowlist(
            string organization, List<string> usersToRemove, List<string> groupsToRemove,
            List<string> usersToAdd, List<string> groupsToAdd, SEID seid, PlasticMethodCall methodCall)
        {
            uint orgId = Organizations.GetOrganizationIdFromName(
                Organizations.GetIfConfigured(), organization);

            // All names are resolved before anything changes. Unknown names to remove become SEIDs
            // built from the raw name, while unknown names to add throw, so one bad name to add
            // aborts the request before any removal runs.
            List<SEID> seidsToRemove = ResolveSeidsFromNamesInternal(mSeidNameResolver, organization, usersToRemove);
            seidsToRemove.AddRange(ResolveSeidsFromNamesInternal(mSeidNameResolver, organization, groupsToRemove, bAreGroup: true));
            List<SEID> seidsToAdd = ResolveSeidsFromNamesInternal(mSeidNameResolver, organization, usersToAdd, bThrowIfNotFound: true);
            seidsToAdd.AddRange(ResolveSeidsFromNamesInternal(mSeidNameResolver, organization, groupsToAdd, bAreGroup: true, bThrowIfNotFound: true));

            List<SEID> allowlist = AuthenticatedCall.RunForOrganization(organization, seid,
                methodCall, () => {
                    IServerSecurityHandler securityHandler = GetSecurityHandler();
                    // Removal runs before addition, so a SEID named in both lists is removed and
                    // then added again.
                    securityHandler.RemoveSeidsFromAccessTokenAllowlist(orgId, seidsToRemove, seid, CmEnvironment.MachineName);
                    securityHandler.AddSeidsToAccessTokenAllowlist(orgId, seidsToAdd, seid, CmEnvironment.MachineName);
                    // The allowlist is read back after both changes, so the reply reflects what
                    // the handler stored.
                    return GetSecurityHandler().GetAccessTokenAllowlist(orgId, seid, CmEnvironment.MachineName);
                });

            // Names are resolved one SEID at a time through a helper that swallows resolver errors
            // and falls back to the raw SEID data.
            var (users, groups) = ResolveNamesFromSeidsInternal(mSeidNameResolver, organization, allowlist);
            return (users, groups);
        }

        static List<SEID> ResolveSeidsFromNamesInternal(
            ISeidNameResolver seidNameResolver, string orgName, List<string> names, bool bAreGroup = false, bool bThrowIfNotFound = false)
        {
            // The error code depends on the kind of name, so an unknown group and an unknown user
            // report different errors.
            string seidNotFoundErrorCode = bAreGroup ? "SECURITY_GROUP_UNKNOWN" : "NO_SUCH_USER";
            List<SEID> result = new List<SEID>();
            // Distinct drops repeated names, so ["dev", "dev"] yields a single SEID.
            foreach (string name in names.Distinct())
            {
                SEID seid = ResolveSeidFromNameInternal(seidNameResolver, orgName, name, bAreGroup);
                if (seid is null)
                {
                    if (bThrowIfNotFound)
                        throw new CmException(seidNotFoundErrorCode, name);

                    // Without throwing, an unresolved name still yields a SEID built from the name
                    // itself and the group flag.
                    result.Add(new SEID(name, bAreGroup));
                }
                else
                    result.Add(seid);
            }
            return result;
        }

        static (List<string> users, List<string> groups) ResolveNamesFromSeidsInternal(
            ISeidNameResolver seidNameResolver, string organization, List<SEID> seids)
        {
            var users = new List<string>();
            var groups = new List<string>();
            // Distinct collapses SEIDs that compare equal, so a repeated entry gives one name.
            foreach (SEID seid in seids.Distinct())
            {
                string name = ResolveNameFromSeidInternal(seidNameResolver, organization, seid);
                List<string> target = seid.IsGroup ? groups : users;
                // A failed or null resolution falls back to the SEID's raw data, so no entry is
                // dropped from the result.
                target.Add(name ?? seid.Data);
            }
            return (users, groups);
        }

        /// <summary>
        /// Any exception from the resolver is turned into null, so callers treat a resolver failure
        /// the same as an unknown name.
        /// </summary>
        static SEID ResolveSeidFromNameInternal(ISeidNameResolver seidNameResolver, string orgName, string name, bool isGroup)
        {
            try
            {
                return seidNameResolver.ResolveSeidFromName(orgName, name, isGroup);
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Mirrors the name-to-SEID helper: any resolver exception becomes null, and callers fall
        /// back to the raw SEID data.
        /// </summary>
        static string ResolveNameFromSeidInternal(ISeidNameResolver seidNameResolver, string orgName, SEID seid)
        {
            try
            {
                return seidNameResolver.ResolveSeidName(orgName, seid);
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// The handler is looked up by service name and cast on every call; ModifyAllowlist calls
        /// this twice within one request.
        /// </summary>
        static IServerSecurityHandler GetSecurityHandler()
        {
            return (IServerSecurityHandler)ServiceGarage
                .Get()
                .FindExternalService("SecurityHandler");
        }

        readonly ISeidNameResolver mSeidNameResolver;
    }
}
