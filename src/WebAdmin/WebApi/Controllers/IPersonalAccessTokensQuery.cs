/*
 * Declares the operations on an organization's personal access tokens: listing, creating,
 * revealing and revoking tokens, and reading or changing which users and groups are on the
 * allowlist. Each operation takes the organization name with a SEID and a PlasticMethodCall. The
 * two allowlist operations return the users and groups as a pair of lists.
 */
using System;
using System.Collections.Generic;

using Codice.CM.Common;
using PlasticPipe.Server;

using WebAdmin.WebApi.Models;

using ListAccessTokensOptions = WebAdmin.WebApi.Models.ListAccessTokensOptions;

namespace WebAdmin.WebApi.Controllers
{
    public interface IPersonalAccessTokensQuery
    {
        /// <summary>
        /// The options argument is passed through to shape which tokens come back.
        /// </summary>
        List<PersonalAccessTokenModel> GetTokens(
            string organization,
            ListAccessTokensOptions options,
            SEID seid,
            PlasticMethodCall methodCall);

        /// <summary>
        /// The lifetime is nullable, so a caller may create a token without giving one.
        /// </summary>
        PersonalAccessTokenModel CreateToken(
            string organization,
            string description,
            TimeSpan? lifetime,
            SEID seid,
            PlasticMethodCall methodCall);

        /// <summary>
        /// Returns a token's string value, given the token's Guid.
        /// </summary>
        string RevealToken(
            string organization,
            Guid tokenId,
            SEID seid,
            PlasticMethodCall methodCall);

        void RevokeToken(
            string organization,
            Guid tokenId,
            SEID seid,
            PlasticMethodCall methodCall);

        (List<string> UsersAllowed, List<string> GroupsAllowed) GetAllowlist(
            string organization,
            SEID seid,
            PlasticMethodCall methodCall);

        (List<string> UsersAllowed, List<string> GroupsAllowed) ModifyAllowlist(
            string organization,
            List<string> usersToRemove,
            List<string> groupsToRemove,
            List<string> usersToAdd,
            List<string> groupsToAdd,
            SEID seid,
            PlasticMethodCall methodCall);
    }
}
