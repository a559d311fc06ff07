/*
 * Lists, reads, creates, edits and deletes an organization's triggers on behalf of a user, and
 * validates webtrigger paths on their own. The using alias binds TriggerInfo to the response model
 * type.
 */
#nullable enable

using System.Collections.Generic;

using Codice.CM.Common;
using PlasticPipe.Server;
using WebAdmin.CloudApi.Models.Requests;
using WebAdmin.CloudApi.Models.Responses;

using TriggerInfo = WebAdmin.CloudApi.Models.Responses.TriggerInfo;

namespace WebAdmin.CloudApi.Controllers
{
    public interface ITriggersQuery
    {
        /// <summary>
        /// The list is narrowed by repository type.
        /// </summary>
        List<TriggerInfo> GetAll(
            string organization,
            RepositoryType repositoryType,
            PlasticMethodCall methodCall,
            SEID seid);
        TriggerInfo GetOne(
            string organization,
            long id,
            PlasticMethodCall methodCall,
            SEID seid);
        /// <summary>
        /// Edit and both delete methods report success as a bool; triggers are addressed by a long
        /// id within the organization.
        /// </summary>
        bool Edit(
            string organization,
            long id,
            EditTriggerRequest editRequest,
            PlasticMethodCall methodCall,
            SEID seid);
        TriggerInfo Create(
            string organization,
            CreateTriggerRequest newTrigger,
            PlasticMethodCall methodCall,
            SEID seid);
        bool Delete(
            string organization,
            long id,
            PlasticMethodCall methodCall,
            SEID seid);
        bool DeleteByFilterAndPath(
            string organization,
            long id,
            PlasticMethodCall methodCall,
            SEID seid);
        /// <summary>
        /// Takes no organization or user; errorMessage is declared nullable, so callers must allow
        /// for null.
        /// </summary>
        bool TryValidateWebtriggerPath(
            string path,
            out string? errorMessage);
    }
}
