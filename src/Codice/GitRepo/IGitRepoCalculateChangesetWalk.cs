/*
 * Calculates a changeset walk within a repository from base changeset ids to head ids under the
 * given options.
 */
using System.Collections.Generic;

using Codice.CM.Common;

namespace Codice.GitRepo
{
    public interface IGitRepoCalculateChangesetWalk
    {
        ChangesetWalkResult Calculate(
            RepId repId,
            IList<long> baseCsets,
            IList<long> heads,
            ChangesetWalkOptions options);
    }
}
