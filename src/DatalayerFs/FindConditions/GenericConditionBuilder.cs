/*
 * Turns a parsed query condition tree into IFindCondition objects for one row type. Leaf
 * Predicates go to a caller-supplied factory that builds the row-specific test. Inner nodes become
 * ConditionGroup objects whose children are built recursively, and any node marked negated is
 * wrapped in NegatedCondition. AddGlobalCondition then places an extra condition in front of the
 * result with AND.
 */
using System;
using System.Collections.Generic;

using Codice.CM.Common;

using DatalayerFs.Serializers;

namespace DatalayerFs.FindConditions
{
    internal static class GenericConditionBuilder<T>
       where T : struct
    {
        internal static IFindCondition<T> AddGlobalCondition(
            IFindCondition<T> findCondition,
            IFindCondition<T> globalCondition)
        {
            // With no find condition, the global one applies alone. Otherwise the group tests the
            // global condition first, and because ConditionGroup uses &&, a row that fails it
            // never reaches the find condition.
            if (findCondition == null)
                return globalCondition;

            List<IFindCondition<T>> conditions =
                new List<IFindCondition<T>>();
            conditions.Add(globalCondition);
            conditions.Add(findCondition);

            List<FindConditionOperators> operators =
                new List<FindConditionOperators>();
            operators.Add(FindConditionOperators.And);

            return new ConditionGroup<T>(conditions, operators);
        }

        internal static IFindCondition<T> BuildFindCondition(
            GenericCondition genericCondition,
            Func<Predicate, IFindCondition<T>> buildFromPredicate)
        {
            // A null tree yields null, which AddGlobalCondition treats as no filter.
            if (genericCondition == null)
                return null;

            var condition = BuildFromGenericCondition(genericCondition, buildFromPredicate);

            if (genericCondition.IsNegated)
            {
                return new NegatedCondition<T>(condition);
            }

            return condition;
        }

        private static IFindCondition<T> BuildFromGenericCondition(
            GenericCondition genericCondition,
            Func<Predicate, IFindCondition<T>> buildFromPredicate)
        {
            // Anything that is not a Predicate is cast to Condition, so any other GenericCondition
            // subtype throws InvalidCastException.
            if (genericCondition is Predicate)
                return buildFromPredicate((Predicate)genericCondition);

            return BuildFromCondition((Condition)genericCondition, buildFromPredicate);
        }

        private static IFindCondition<T> BuildFromCondition(
            Condition condition,
            Func<Predicate, IFindCondition<T>> buildFromPredicate)
        {
            List<IFindCondition<T>> conditions =
                new List<IFindCondition<T>>(condition.Conditions.Count);

            List<FindConditionOperators> operators =
                new List<FindConditionOperators>(condition.Operators.Count);

            // conditions.Count = operators.Count + 1

            foreach (GenericCondition conditionForGroup in condition.Conditions)
            {
                conditions.Add(BuildFindCondition(conditionForGroup, buildFromPredicate));
            }

            foreach (string operatorForGroup in condition.Operators)
            {
                // Any operator text other than AND, in any case, becomes Or. ConditionGroup
                // applies operators left to right with no precedence, so a OR b AND c evaluates as
                // (a OR b) AND c.
                if (StringComparer.OrdinalIgnoreCase.Compare(operatorForGroup, "AND") == 0)
                {
                    operators.Add(FindConditionOperators.And);
                }
                else
                {
                    operators.Add(FindConditionOperators.Or);
                }
            }

            return new ConditionGroup<T>(conditions, operators);
        }
    }
}
