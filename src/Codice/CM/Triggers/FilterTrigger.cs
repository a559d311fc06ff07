using System;
using System.Collections.Generic;
using System.Linq;

namespace Codice.CM.Triggers
{
    /// <summary>
    /// Implements the logic to select which triggers must be launched for a given repository name or
    /// repository guid or project guid, according to the "filter" parameter from the triggers.xml file.
    /// </summary>
    public static class FilterTrigger
    {
        /// <summary>
        /// Will be used in the filter parameter if we want the filter to match a certain repository name.
        /// For instance: <filter>rep:MyRepositoryName</filter>
        /// </summary>
        internal const string REPOSITORY_NAME_FILTER_PREFIX = "rep:";

        /// <summary>
        /// Will be used in the filter parameter if we want the filter to match a certain repository guid.
        /// For instance: <filter>repguid:7BEFA080-D90F-41E8-B80A-ECC0E01E4E07</filter>
        /// </summary>
        internal const string REPOSITORY_GUID_FILTER_PREFIX = "repguid:";

        /// <summary>
        /// Will be used in the filter parameter if we want the filter to match a certain project guid.
        /// For instance: <filter>projguid:670ABDE5-2913-4B9E-97ED-51BB4BCEF6A8</filter>
        /// </summary>
        internal const string PROJECT_GUID_FILTER_PREFIX = "projguid:";

        /// <summary>
        /// Considers only rep: filters. repguid: and projguid: entries are ignored. With no rep:
        /// filter at all, the result is true.
        /// </summary>
        public static bool FilterMatchesRepositoryName(string filterString, string repName)
        {
            List<string> filters = GetIndividualFilters(filterString);
            return AnyMatchesRepositoryName(filters, repName);
        }

        /// <summary>
        /// Builds a list of individual filters out of the filter string from a trigger element.
        /// The individual filters are comma-separated in the filter section
        /// </summary>
        /// <param name="filterString">
        /// Filter string of a trigger. For instance: <filter>rep:DynamicRepo*</filter>
        /// </param>
        /// <returns>
        /// List of individual filters. The empty strings will not be considered.
        /// Example of return list: rep:repositoryName|repguid:G|projguid:G|...
        /// </returns>
        public static List<string> GetIndividualFilters(string filterString)
        {
            // A backslash-escaped comma is swapped for a placeholder so the split keeps it inside
            // its filter, then restored as a plain comma. Example: "rep:a\,b, rep:c" gives
            // "rep:a,b" and "rep:c".
            string modifiedFilterString = filterString.Replace(ESCAPED_COMMA, ESCAPED_COMMA_REPLACEMENT);
            string[] filters = modifiedFilterString.Split(
                new string[] { COMMA }, System.StringSplitOptions.RemoveEmptyEntries);

            List<string> result = new List<string>();
            foreach (string filter in filters)
            {
                // RemoveEmptyEntries drops only zero-length pieces, so whitespace-only pieces
                // between two commas are skipped here.
                if (filter.Trim() == string.Empty)
                {
                    continue;
                }

                // Spaces around commas are ignored. Leading or trailing spaces of a repository
                // name cannot be expressed.
                result.Add(filter.Trim().Replace(ESCAPED_COMMA_REPLACEMENT, COMMA));
            }

            return result;
        }

        /// <summary>
        /// Given a list of filters (obtained from GetIndividualFilters), checks if the
        /// trigger will run or not for a repository.
        /// </summary>
        public static bool MatchesRepositoryFilter(
            List<string> filters,
            string repName,
            Guid repositoryGuid)
        {
            // The name and repository guid conditions must both hold, while filters of the same
            // kind are alternatives. A kind with no filters imposes no restriction, and projguid:
            // entries are ignored. Example: "rep:a*,repguid:G" needs a name starting with a and
            // guid G.
            return
                AnyMatchesRepositoryName(filters, repName) &&
                AnyMatchesRepositoryGuid(filters, repositoryGuid);
        }

        /// <summary>
        /// Given a list of filters (obtained from GetIndividualFilters), checks if the
        /// trigger will run or not for a project.
        /// </summary>
        public static bool MatchesProjectFilter(
            List<string> filters,
            Guid projectGuid)
        {
            // Only projguid: filters count. With none, every project matches.
            return AnyMatchesProjectGuid(filters, projectGuid);
        }

        /// <summary>
        /// Decide if a filter is a repository/project filter, like:
        /// rep:repositoryName
        /// repguid:
        /// projguid:
        /// </summary>
        public static bool IsRepositoryOrProjectFilter(string filter)
        {
            return
                IsRepositoryNameFilter(filter) ||
                IsRepositoryGuidFilter(filter) ||
                IsProjectGuidFilter(filter);
        }

        /// <summary>
        /// Commas inside a filter are written unescaped, so splitting the result again with
        /// GetIndividualFilters breaks such a filter in two.
        /// </summary>
        internal static string JoinFilters(List<string> filters)
        {
            return string.Join(COMMA, filters);
        }

        static bool AnyMatchesRepositoryName(
            List<string> filters,
            string repName)
        {
            IEnumerable<string> filtersForRepName =
                filters.Where(f => IsRepositoryNameFilter(f));

            return
                !filtersForRepName.Any() ||
                filtersForRepName.Any(filter => MatchesRepositoryName(filter, repName));
        }

        /// <summary>
        /// Only one leading and one trailing * act as wildcards, and any other * is literal.
        /// Comparisons are case-sensitive. Example: "*test*" matches "mytests", "test*" matches
        /// "testing", and "*" matches anything.
        /// </summary>
        static bool MatchesRepositoryName(string filter, string repName)
        {
            string filterRepName = GetRepositoryNameFromFilter(filter);

            if (filterRepName.Equals(REPOSITORY_WILDCARD))
            {
                return true; //match everything
            }
            else if (filterRepName.StartsWith(REPOSITORY_WILDCARD))
            {
                filterRepName = filterRepName.Substring(1);
                if (filterRepName.EndsWith(REPOSITORY_WILDCARD))
                {
                    filterRepName = filterRepName.Substring(0, filterRepName.Length - 1);
                    return repName.Contains(filterRepName); // it will match the string in the middle (eg: *string*)
                }
                else
                {
                    return repName.EndsWith(filterRepName); // match the ending (eg: *string)
                }
            }
            else if (filterRepName.EndsWith(REPOSITORY_WILDCARD))
            {
                filterRepName = filterRepName.Substring(0, filterRepName.Length - 1);
                return repName.StartsWith(filterRepName); // match the start (eg: string*)
            }
            return filterRepName.Equals(repName, StringComparison.CurrentCulture); //no wildcard
        }

        static bool IsRepositoryNameFilter(string filter)
        {
            // The prefix is case-sensitive, so "Rep:x" is not a name filter and every match method
            // ignores it.
            return filter.StartsWith(REPOSITORY_NAME_FILTER_PREFIX);
        }

        static string GetRepositoryNameFromFilter(string filter)
        {
            return filter.Substring(REPOSITORY_NAME_FILTER_PREFIX.Length);
        }

        static bool AnyMatchesRepositoryGuid(List<string> filters, Guid repositoryGuid)
        {
            // An unparseable repguid: entry still counts as present. It switches off the match-all
            // default but never matches, so on its own it makes every repository fail.
            List<string> repoGuidFilters = filters.Where(f => IsRepositoryGuidFilter(f)).ToList();
            if (repoGuidFilters.Count == 0)
            {
                return true;
            }

            return repoGuidFilters.Any(filter => MatchesRepositoryGuid(filter, repositoryGuid));
        }

        static bool AnyMatchesProjectGuid(List<string> filters, Guid projectGuid)
        {
            // Same rule as for repository guids: an unparseable projguid: entry on its own matches
            // no project.
            List<string> projGuidFilters = filters.Where(f => IsProjectGuidFilter(f)).ToList();
            if (projGuidFilters.Count == 0)
            {
                return true;
            }

            return projGuidFilters.Any(filter => MatchesProjectGuid(filter, projectGuid));
        }

        static bool MatchesRepositoryGuid(string filter, Guid repositoryGuid)
        {
            string repGuidFromFilter = filter.Substring(REPOSITORY_GUID_FILTER_PREFIX.Length);
            Guid filterGuid;
            if (!Guid.TryParse(repGuidFromFilter, out filterGuid))
            {
                return false;
            }

            return filterGuid.Equals(repositoryGuid);
        }

        static bool MatchesProjectGuid(string filter, Guid projectGuid)
        {
            string projGuidFromFilter = filter.Substring(PROJECT_GUID_FILTER_PREFIX.Length);
            Guid filterGuid;
            if (!Guid.TryParse(projGuidFromFilter, out filterGuid))
            {
                return false;
            }

            return filterGuid.Equals(projectGuid);
        }

        static bool IsRepositoryGuidFilter(string filter)
        {
            return filter.StartsWith(REPOSITORY_GUID_FILTER_PREFIX);
        }

        static bool IsProjectGuidFilter(string filter)
        {
            return filter.StartsWith(PROJECT_GUID_FILTER_PREFIX);
        }

        const string COMMA = ",";
        const string ESCAPED_COMMA = "\\,";
        /// <summary>
        /// This text must not occur in a real filter, because it would come back as a comma.
        /// </summary>
        const string ESCAPED_COMMA_REPLACEMENT = "_@#@_COMMA_@#@_";
        const string REPOSITORY_WILDCARD = "*";
    }
}
