/*
 * Fetches RepositoryInfo for a spec from the repository handler of the spec's server, inside a
 * non-transactional call on the shared CmConnection.
 */
using Codice.Client.Common;
using Codice.CM.Common;

namespace Codice.Client.Common
{
    public class RepositorySpecResolver : IRepositorySpecResolver
    {
        public RepositoryInfo GetRepInfo(RepositorySpec repSpec)
        {
            CmCallContext ctx = CmConnection.Get().BeginNonTransactionCall();
            try
            {
                Codice.CM.Interfaces.IRepositoryHandler handler =
                    CmConnection.Get().GetRepositoryHandler(repSpec.Server);

                RepositoryInfo repInfo = handler.GetRepositoryInfo(repSpec.Name);

                // Records on the returned info which server it was resolved from, so later users
                // of the info know that server.
                repInfo.SetExplicitResolvedServer(repSpec.Server);
                return repInfo;
            }
            finally
            {
                // Runs even when the handler lookup or the query throws, so each
                // BeginNonTransactionCall is paired with an End.
                CmConnection.Get().EndNonTransactionCall(ctx);
            }
        }
    }
}
