/*
 * Lists the states of a merge request, stored in one byte.
 */
namespace Codice.CM.Common
{
    public enum MergeRequestStatus : byte
    {
        None,
        Draft,
        Closed,
        Open,
        Merged,
    }
}
