/*
 * Builds the 404 problem result for a workbench GUID that resolves to no repository, so every
 * controller reports it with the same message.
 */
using System;

using Microsoft.AspNetCore.Mvc;

using WebAdmin.WorkbenchApi.Controllers.Models;

namespace WebAdmin.WorkbenchApi.Controllers
{
    internal static class WorkbenchNotFoundResult
    {
        internal static ObjectResult Build(
            Guid workbenchGuid)
        {
            return BuildProblemResult.FromNotFoundMessage(
                $"Workbench '{workbenchGuid}' doesn't exist.");
        }
    }
}
