/*
 * Declares one synchronous unit of scheduled work that receives a cancellation token.
 */
using System.Threading;

namespace Codice.CM.Server
{
    public interface IScheduledActivity
    {
        void Execute(CancellationToken cancellationToken);
    }
}
