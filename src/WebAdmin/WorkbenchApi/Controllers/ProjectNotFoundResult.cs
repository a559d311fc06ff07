/*
 * Builds the not-found problem response for a project GUID, putting the GUID into the message.
 */
using System;
using Microsoft.AspNetCore.Mvc;

namespace WebAdmin.WorkbenchApi.Controllers
{
    internal static class ProjectNotFoundResult
    {
        internal static ObjectResult Build(Guid projectGuid)
        {
            return BuildProblemResult.FromNotFoundMessage($"Project '{projectGuid}' doesn't exist.");
        }
    }
}
