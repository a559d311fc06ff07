/*
 * Runs a list of triggers for one event in array order, first deciding for each whether its filter
 * admits the event. For every trigger the input lines are copied and FilterInput checks the
 * project and repository filters. It then matches the remaining wildcard filters against the
 * block's filter field or, failing that, against each input line. TriggerProcess.ExecuteTrigger
 * receives the possibly narrowed copy. Server-side calls pass true for bFailOnMissing along with a
 * timeout, while client-side calls pass false, -1 and RunBy.Client.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;

using Codice.CM.Common;
using Codice.LogWrapper;

namespace Codice.CM.Triggers
{
    public static class TriggerRunner
    {
        /// <summary>
        /// Who runs the triggers. The value is only passed on to TriggerProcess.
        /// </summary>
        public enum RunBy { Server, Client, CloudServer, CloudServerWithRegularTriggers };

        public static void ExecuteServerSideTriggers(
            EnumTriggerEventType eventType,
            TriggerInfo[] triggers,
            TriggerExecutionBlock block,
            int timeoutMilliseconds,
            RunBy runBy,
            IGetWebTriggerClient getWebTriggerClient,
            Codice.CM.Common.HumanReadableMessage humanReadableMessage)
        {
            ExecuteTriggers(
                eventType,
                triggers,
                block,
                true,
                timeoutMilliseconds,
                runBy,
                getWebTriggerClient,
                humanReadableMessage);
        }

        public static void ExecuteClientSideTriggers(
            EnumTriggerEventType eventType,
            TriggerInfo[] triggers,
            TriggerExecutionBlock block,
            IGetWebTriggerClient getWebTriggerClient,
            Codice.CM.Common.HumanReadableMessage humanReadableMessage)
        {
            ExecuteTriggers(
                eventType,
                triggers,
                block,
                false,
                -1,
                RunBy.Client,
                getWebTriggerClient,
                humanReadableMessage);
        }

        static void ExecuteTriggers(
            EnumTriggerEventType eventtype,
            TriggerInfo[] triggers,
            TriggerExecutionBlock block,
            bool bFailOnMissing,
            int timeoutMilliseconds,
            RunBy runBy,
            IGetWebTriggerClient getWebTriggerClient,
            Codice.CM.Common.HumanReadableMessage humanReadableMessage)
        {
            foreach (TriggerInfo trigger in triggers)
            {
                List<string> input = block.Input == null ? null : new List<string>(block.Input);

                if (!FilterInput(
                        trigger.Filter,
                        input,
                        block.TriggerFilter,
                        block.ProjectGuid,
                        block.RepositoryName,
                        block.RepositoryGuid))
                    continue;

                TriggerProcess.ExecuteTrigger(
                    eventtype,
                    trigger,
                    block.RawInput,
                    input,
                    block.Variables,
                    block.TriggerVariables,
                    bFailOnMissing,
                    timeoutMilliseconds,
                    runBy,
                    getWebTriggerClient,
                    humanReadableMessage);
            }
        }

        /// <summary>
        /// Returns true when the trigger should run. An empty filter string admits everything, and
        /// a failed project or repository filter rejects. Having no other filters, or the block's
        /// filter field matching one of them, admits the full input. Otherwise the input is
        /// narrowed to the lines that match.
        /// </summary>
        static bool FilterInput(string filterString,
            List<string> inputList,
            string fieldToFilter,
            Guid projectGuid,
            string repositoryName,
            Guid repositoryGuid)
        {
            if (string.IsNullOrEmpty(filterString))
                return true;

            List<string> filters = FilterTrigger.GetIndividualFilters(filterString);

            if (!FilterTrigger.MatchesProjectFilter(filters, projectGuid))
                return false;

            if (!FilterTrigger.MatchesRepositoryFilter(filters, repositoryName, repositoryGuid))
                return false;

            if (MatchesAnyNonRepositoryOrProjectFilter(filters, fieldToFilter))
                return true;

            // Narrows inputList in place; each trigger is given its own copy of the input lines.
            return RemoveMatchingInputs(filters, inputList);
        }

        /// <summary>
        /// Keeps only lines matching at least one filter that is neither a repository nor a project
        /// filter. Empty input or no matching line returns false and leaves the list untouched.
        /// Example: with only "*.cs" and lines "/a.cs" and "/b.txt", the list becomes just "/a.cs"
        /// and the result is true.
        /// </summary>
        static bool RemoveMatchingInputs(
            List<string> filters,
            List<string> input)
        {
            if (input.Count == 0)
                return false;

            List<string> filteredInput = new List<string>();
            foreach (string inputLine in input)
            {
                if (MatchesAnyNonRepositoryOrProjectFilter(filters, inputLine))
                    filteredInput.Add(inputLine);
            }

            bool bInputMatchesFilter = filteredInput.Count > 0;

            if (!bInputMatchesFilter)
                return false;

            input.Clear();
            input.AddRange(filteredInput);
            return true;
        }

        /// <summary>
        /// With only repository or project filters nothing else constrains the trigger, so any
        /// input matches. Otherwise the input must match one of the other filters.
        /// </summary>
        static bool MatchesAnyNonRepositoryOrProjectFilter(
            List<string> filters,
            string input)
        {
            if (!HasNonRepositoryOrProjectFilter(filters))
                return true;

            foreach (string filter in filters)
            {
                if (FilterTrigger.IsRepositoryOrProjectFilter(filter))
                    continue;

                if (FilterMatches(filter, input))
                    return true;
            }

            return false;
        }

        static bool HasNonRepositoryOrProjectFilter(List<string> filters)
        {
            foreach (string filter in filters)
            {
                if (!FilterTrigger.IsRepositoryOrProjectFilter(filter))
                    return true;
            }

            return false;
        }

        static bool FilterMatches(string filter, string input)
        {
            // A null or empty filter or input never matches, so an empty filter field falls
            // through to line-by-line matching.
            if (filter == null || filter == string.Empty ||
                input == null || input == string.Empty)
                return false;

            return RegExMatch.Match(input, filter);
        }

        static class RegExMatch
        {
            internal static bool Match(string input, string pattern)
            {
                return Regex.IsMatch(input, ToRegEx(pattern));
            }

            /// <summary>
            /// Turns a wildcard into a regex. '.' is escaped first so the dots produced for '*' and
            /// '?' stay wildcards; "*.cs" becomes ".*\.cs". The pattern is not anchored, so it
            /// matches anywhere in the input, and other regex characters keep their regex meaning.
            /// </summary>
            internal static string ToRegEx(string input)
            {
                return input.Replace(".", @"\.").Replace("*", ".*").Replace("?", ".");
            }
        }
    }
}
