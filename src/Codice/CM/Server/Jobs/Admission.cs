/*
 * Enumerates the two admission outcomes for a job, Start and Park, with Start as the zero default.
 */
namespace Codice.CM.Server.Jobs
{
    internal enum Admission
    {
        Start,
        Park,
    }
}
