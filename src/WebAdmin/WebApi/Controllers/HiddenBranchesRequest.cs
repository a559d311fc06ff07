/*
 * Carries the JSON body's list of branch ids for both hide and unhide requests.
 */
using System.Collections.Generic;

namespace WebAdmin.WebApi.Controllers
{
    public record HiddenBranchesRequest(List<long> BranchIds);
}
