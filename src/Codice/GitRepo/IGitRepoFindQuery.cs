/*
 * Runs a Query against a repository and returns the result untyped as object, leaving the cast to
 * the caller.
 */
using Codice.CM.Common;

namespace Codice.GitRepo
{
    public interface IGitRepoFindQuery
    {
        object ExecuteSimpleQuery(RepId repId, Query query);
    }
}
