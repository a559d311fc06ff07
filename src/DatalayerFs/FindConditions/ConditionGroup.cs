using System.Collections.Generic;

using DatalayerFs.FindConditions;
using DatalayerFs.Serializers;

namespace DatalayerFs.FindConditions
{
    /// <summary>
    /// Evaluates conditions strictly left to right, with no AND-over-OR precedence. The operators
    /// list must hold one entry fewer than the conditions list.
    /// </summary>
    internal class ConditionGroup<T> : IFindCondition<T>
        where T : struct
    {
        internal ConditionGroup(
            List <IFindCondition<T>> conditions,
            List<FindConditionOperators> operators)
        {
            mConditions = conditions;
            mOperators = operators;
        }

        bool IFindCondition<T>.Matches(ref T current)
        {
            // An empty condition list throws here, so a group always needs at least one condition.
            bool result = mConditions[0].Matches(ref current);

            if(mConditions.Count == 1)
                return result;

            // && and || short-circuit, so a later condition is not evaluated once the running
            // result already decides the outcome.
            for (int i = 1; i < mConditions.Count; i++)
            {
                // we will apply each operator to the result of the 
                // previous one and the evaluation of the condition
                // at the position of the operator. That's why
                // we start in 1.
                //
                // For instance:
                //
                // mConditions: {cond0, cond1, cond2, cond3}
                //    mOperators: {AND,   OR,    AND}
                //
                // After the evaluation this will be the result:
                //
                //  result = ((cond0 AND cond1) OR cond2) AND cond3

                if (mOperators[i-1] == FindConditionOperators.And)
                    result = result && mConditions[i].Matches(ref current);
                else
                    result = result || mConditions[i].Matches(ref current);
            }

            return result;
        }

        List<IFindCondition<T>> mConditions;
        List<FindConditionOperators> mOperators;
    }
}
