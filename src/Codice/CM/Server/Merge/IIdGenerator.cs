/*
 * Source of long ids, handing out one per GetNextId call.
 */
namespace Codice.CM.Server.Merge
{
    public interface IIdGenerator
    {
        long GetNextId();
    }
}
