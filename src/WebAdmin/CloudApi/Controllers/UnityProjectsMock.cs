/*
 * Implements the Unity projects interface with fixed empty results. Each method ignores the
 * organization, flags, SEID and method call, and returns a new empty list or a freshly constructed
 * response object.
 */
using System.Collections.Generic;

using Codice.CM.Common;

using WebAdmin.CloudApi.Models.Responses;
using PlasticPipe.Server;

namespace WebAdmin.CloudApi.Controllers
{
    public class UnityProjectsMock : IUnityProjects
    {
        List<UnityProjectResponse> IUnityProjects.Get(
            string organization, bool bOnlyWithUnityProject, bool bAllowMultiProjects,
            SEID seid, PlasticMethodCall methodCall)
        {
            // A new list is built on each call, so callers may modify it without affecting later
            // calls.
            return new List<UnityProjectResponse>();
        }

        LegacyUnityProjectsResponse IUnityProjects.GetWithLegacyFormat(
            string organization, bool bOnlyWithUnityProject,
            SEID seid, PlasticMethodCall methodCall)
        {
            return new LegacyUnityProjectsResponse();
        }

        UnityProjectIdsResponse IUnityProjects.GetProjectIds(
            string organization,
            SEID seid, PlasticMethodCall methodCall, bool bIsEncrypted)
        {
            return new UnityProjectIdsResponse();
        }
    }
}
