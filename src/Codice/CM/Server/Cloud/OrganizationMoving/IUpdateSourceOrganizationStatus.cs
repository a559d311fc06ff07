/*
 * Declares an async update of an organization's IncomingStatus on a source node given by URI,
 * passing an error text, a flag about lost connectivity and a cancellation token.
 */
using System.Threading;
using System.Threading.Tasks;

namespace Codice.CM.Server.Cloud.OrganizationMoving
{
    public interface IUpdateSourceOrganizationStatus
    {
        Task UpdateAsync(
            uint orgId,
            string sourceNodeUri,
            IncomingOrganizationInfo.IncomingStatus newStatus,
            string outgoingOrganizationErrors,
            bool cancelOnConnectivityLost,
            CancellationToken cancellationToken);
    }
}
