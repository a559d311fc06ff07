/*
 * Merge strategy stored in a byte; Weight is zero, the default.
 */
namespace PlasticPipe5.Codice.CM.Common
{
    public enum MergeStrategy : byte
    {
        Weight = 0,
        Recursive=1,
        Manual=2
    }
}
