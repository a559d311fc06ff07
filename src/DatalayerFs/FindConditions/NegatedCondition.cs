/*
 * Inverts another row condition: a row matches exactly when the wrapped condition rejects it. The
 * row is passed on by ref.
 */
namespace DatalayerFs.FindConditions
{
  internal class NegatedCondition<T> : Serializers.IFindCondition<T> where T : struct
  {
    bool Serializers.IFindCondition<T>.Matches(ref T current)
    {
      return !mCondition.Matches(ref current);
    }

    internal NegatedCondition(Serializers.IFindCondition<T> condition)
    {
      mCondition = condition;
    }

    Serializers.IFindCondition<T> mCondition;
  }
}
