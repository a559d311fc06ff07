using Codice.CM.Common;

namespace DatalayerFs.FindConditions
{
    /// <summary>
    /// Tells whether a flag predicate of a query (such as returnparent or hidden) turns its
    /// option on: the predicate is enabled when a true value satisfies it.
    /// </summary>
    internal static class BooleanConditionChecker
    {
        internal static bool IsEnabled(Predicate predicate)
        {
            return FieldConditionBuilder.BuildBooleanCondition(predicate)(true);
        }
    }
}
