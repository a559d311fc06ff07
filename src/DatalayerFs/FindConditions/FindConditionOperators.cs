namespace DatalayerFs.FindConditions
{
    /// <summary>
    /// How ConditionGroup joins a condition to the result of the ones before it.
    /// </summary>
    internal enum FindConditionOperators
    {
        And,
        Or
    }
}
