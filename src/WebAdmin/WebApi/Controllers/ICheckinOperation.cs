using Codice.CM.Common;
using Codice.CM.Common.Checkin;

using PlasticPipe.Server;

using WebAdmin.WebApi.Models;

namespace WebAdmin.WebApi.Controllers
{
    /// <summary>
    /// Creates a changeset on a branch from a list of changes whose file content was uploaded
    /// beforehand.
    /// </summary>
    public interface ICheckinOperation
    {
        CheckinResponseModel Checkin(
            string organization,
            string repoName,
            RepId repId,
            string branchName,
            long branchId,
            CheckinRequestModel request,
            HashAlgorithmFilter hashAlgorithmFilter,
            SEID user,
            PlasticMethodCall methodCall);
    }
}
