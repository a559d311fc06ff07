/*
 * Maps each ErrorMessage to a response ErrorMessageModel, copying Path and putting Error into
 * Reason, and keeps the list order.
 */
using System.Collections.Generic;
using System.Linq;

using Codice.CM.Common;

using WebAdmin.WorkspaceApi.Controllers.Models.Responses;

namespace WebAdmin.WorkspaceApi.Controllers
{
    internal static class BuildErrorMessageModelList
    {
        internal static List<ErrorMessageModel> FromErrorMessages(List<ErrorMessage> errorMessages)
        {
            return errorMessages.Select(e => new ErrorMessageModel { Path = e.Path, Reason = e.Error }).ToList();
        }
    }
}
