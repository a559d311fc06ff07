/*
 * Selects Branch or Changeset as the target of a branch query's date.
 */
using Codice.CM.Common;

using PlasticPipe.Server;

using TracPlug.Api;

namespace WebAdmin.WebApi.Controllers
{
    public enum BranchQueryDateTarget
    {
        Branch,
        Changeset
    }
}
