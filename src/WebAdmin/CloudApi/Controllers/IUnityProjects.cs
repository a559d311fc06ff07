/*
 * Lists an organization's projects for a user in a legacy format, as project ids, or as a list of
 * responses; the bOnlyWithUnityProject and bAllowMultiProjects flags shape the list, and
 * bIsEncrypted applies to the id query.
 */
#nullable enable

using System.Collections.Generic;

using Codice.CM.Common;
using PlasticPipe.Server;
using WebAdmin.CloudApi.Models.Responses;

namespace WebAdmin.CloudApi.Controllers
{
    public interface IUnityProjects
    {
        LegacyUnityProjectsResponse GetWithLegacyFormat(string organization, bool bOnlyWithUnityProject, SEID seid, PlasticMethodCall methodCall);
        UnityProjectIdsResponse GetProjectIds(string organization, SEID seid, PlasticMethodCall methodCall, bool bIsEncrypted);
        List<UnityProjectResponse> Get(
            string organization,
            bool bOnlyWithUnityProject,
            bool bAllowMultiProjects,
            SEID seid,
            PlasticMethodCall methodCall);
    }
}
