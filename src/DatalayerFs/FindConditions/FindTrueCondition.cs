/*
 * Accepts every row of any struct type, for filters that must always pass.
 */
using DatalayerFs.FindConditions;
using DatalayerFs.Serializers;

namespace DatalayerFs.FindConditions
{
    internal class FindTrueCondition<T> : IFindCondition<T>
        where T : struct
    {
        bool IFindCondition<T>.Matches(ref T current)
        {
            return true;
        }
    }
}
