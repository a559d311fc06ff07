/*
 * Lists the merge strategies a caller can choose from, stored in one byte.
 */
namespace Codice.CM.Common
{
    public enum MergeStrategy : byte
    {
        Weight,
        Recursive,
        Manual
    }
}
