/*
 * Searches a condition tree breadth-first and returns the first Predicate whose FieldType equals
 * the one requested. It returns null when the tree is null or contains no such predicate.
 */
using System;
using System.Collections.Generic;

using Codice.CM.Common;

namespace DatalayerFs.FindConditions
{
  internal static class PredicateFinder
  {
    internal static Predicate FindCondition(
      GenericCondition condition,
      EnumQueryAttributeType fieldType)
    {
      if (condition == null)
        return null;

      // Because the search is breadth-first, a match nearer the root wins over a deeper one. At
      // equal depth, the first one enqueued wins.
      Queue<GenericCondition> conditionsToProcess = new Queue<GenericCondition>();
      conditionsToProcess.Enqueue(condition);

      while (conditionsToProcess.Count > 0)
      {
        GenericCondition currCondition = conditionsToProcess.Dequeue();

        Predicate predicateFound = currCondition as Predicate;

        if (predicateFound != null)
        {
          if (predicateFound.FieldType == fieldType)
            return predicateFound;

          // A predicate with a different field type is a leaf, so nothing below it is searched.
          continue;
        }

        // Every node that is not a Predicate is cast to Condition, and the cast throws
        // InvalidCastException otherwise. Children are enqueued in list order.
        foreach (GenericCondition subcondition in ((Condition)currCondition).Conditions)
        {
          conditionsToProcess.Enqueue(subcondition);
        }
      }

      return null;
    }
  }
}
