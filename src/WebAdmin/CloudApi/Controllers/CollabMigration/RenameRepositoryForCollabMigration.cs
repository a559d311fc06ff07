/*
 * Renames an organization's repository identified by a GUID string, picking a free name when the
 * requested one is taken. It loads all of the organization's repositories as the everybody SEID
 * and finds the target by GUID. If any repository already has the new name, compared
 * case-insensitively, it appends -0, -1 and so on until the name is unused. After the
 * read-only-mode check it stores the rename and returns an empty ErrorResponse. A bad GUID or an
 * unknown repository returns InvalidInput instead.
 */
using System;
using System.Collections.Generic;

using Codice.LogWrapper;
using Codice.CM.Common;
using Codice.CM.Data;
using Codice.CM.Server;
using DatalayerFs.Cloud;
using PlasticPipe.Server;

using WebAdmin.WebApi.Controllers.Queries;
using WebAdmin.CloudApi.Models.Responses;

namespace WebAdmin.CloudApi.Controllers.CollabMigration
{
    public class RenameRepositoryForCollabMigration
        : IRenameRepositoryForCollabMigration
    {
        ErrorResponse IRenameRepositoryForCollabMigration.Rename(
            string organization,
            string repoGuid,
            string newName,
            PlasticMethodCall methodCall)
        {
            uint orgId = Organizations.GetOrganizationIdFromName(
                Organizations.GetIfConfigured(), organization);

            mLog.InfoFormat(
                "Rename repo request -> rep:{0} for organization '{1}' (newname:{2})",
                repoGuid, organization, newName);

            if (!Guid.TryParse(repoGuid, out Guid repoGuidValue))
                return new ErrorResponse("InvalidInput", "Invalid repository guid");

            List<RepositoryInfo> repos = AuthenticatedCall.RunForOrganization(
                organization, SEIDConsts.EVERYBODY_SEID, methodCall, () =>
                RepositoryQueryFactory.Get().GetAllRepositories(orgId, null));

            RepositoryInfo targetRep = repos.Find(
                (RepositoryInfo r) => r.GUID.Equals(repoGuidValue));

            if (targetRep == null)
                return new ErrorResponse("InvalidInput", "Repository not found");

            // The target repository is in the list too, so a new name equal to its current name,
            // in any casing, also counts as taken.
            if (repos.Find((RepositoryInfo r) =>
                SameRepoName(r.Name, newName)) != null)
                newName = FindRepoFreeName(repos, newName);

            CheckReadonlyModes.AbortWriteOperationIfNeeded(
                orgId, targetRep.Id, Guid.Empty, methodCall,
                (RepId _) => targetRep.Name);

            mLog.InfoFormat(
                "Going to rename rep:{0} for organization '{1}' (newname:{2})",
                targetRep.Id, organization, newName);

            AuthenticatedCall.RunForOrganization(
                organization, SEIDConsts.EVERYBODY_SEID, methodCall, () =>
                {
                    RepositoryStoreFactory.Get().RenameRepository(
                        orgId, targetRep.Id, newName);
                });

            return new ErrorResponse();
        }

        /// <summary>
        /// Example: with repositories Game and Game-0, the name Game tries Game-0, which is taken,
        /// and then returns Game-1. Each try appends the suffix to the original name, never to a
        /// previous try.
        /// </summary>
        static string FindRepoFreeName(
            List<RepositoryInfo> reps, string name)
        {
            int sufix = 0;
            string newName;

            bool sameNameFound = false;
            do
            {
                newName = name + "-" + (sufix++).ToString();

                sameNameFound = false;
                foreach (RepositoryInfo rep in reps)
                {
                    if (!SameRepoName(rep.Name, newName))
                        continue;

                    sameNameFound = true;
                    break;
                }
            } while (sameNameFound);

            return newName;
        }

        static bool SameRepoName(string nameA, string nameB)
        {
            // The ignoreCase overload of string.Compare applies the current culture's case rules.
            return string.Compare(nameA, nameB, true) == 0;
        }

        static readonly ILog mLog = LogManager.GetLogger("CollabMigration");
    }
}
