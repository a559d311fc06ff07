/*
 * Rewrite rule that answers item-details paths with a 302 redirect to the web UI content page of
 * that item at a changeset. Requests without a changeset pass on untouched.
 */
using System.Text.RegularExpressions;

using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Rewrite;

using Microsoft.Net.Http.Headers;

namespace WebAdmin
{
    internal class ItemDetailsRedirectRule : IRule
    {
        void IRule.ApplyRule(RewriteContext context)
        {
            HttpRequest request = context.HttpContext.Request;

            if (!IsItemDetailsRequest(request, out string repoName,
                out string itemPath, out string changesetNumber))
                return;

            HttpResponse response = context.HttpContext.Response;
            response.StatusCode = 302;
            // EndResponse stops later rules and the rest of the pipeline, so the status code and
            // Location header make up the whole response.
            context.Result = RuleResult.EndResponse;

            response.Headers[HeaderNames.Location] = string.Format(
                FORMAT,
                request.Scheme, request.Host, repoName, changesetNumber, itemPath);
        }

        bool IsItemDetailsRequest(
            HttpRequest request,
            out string repoName,
            out string itemPath,
            out string changesetNumber)
        {
            repoName = null;
            itemPath = null;
            changesetNumber = null;

            Match match = mViewChangesRegex.Match(request.Path);
            if (!match.Success)
                return false;

            changesetNumber = request.Query
                [ChangesetParameter];

            repoName = match.Groups[RepositoryNameGroup].Value;
            itemPath = match.Groups[ItemPathGroup].Value;
            // A changeset written into the path as &changeset=N takes precedence over the query
            // parameter.
            if (match.Groups[ChangesetGroup].Success)
                changesetNumber = match.Groups[ChangesetGroup].Value;

            if (string.IsNullOrEmpty(changesetNumber))
                return false;

            return true;
        }

        const string FORMAT = "{0}://{1}/webui/repos/{2}/changeset/{3}/content/{4}";
        const string ChangesetParameter = "changeset";
        const int RepositoryNameGroup = 1;
        const int ItemPathGroup = 2;
        const int ChangesetGroup = 3;

        /// <summary>
        /// The greedy first group takes the repository name up to the last /ItemDetails/, and the
        /// lazy item group leaves room for the optional suffix: /r/ItemDetails/a/b&amp;changeset=7
        /// gives r, a/b and 7.
        /// </summary>
        static Regex mViewChangesRegex = new("^/(.+)/ItemDetails/(.+?)(?:&changeset=(.+))?$");
    }
}
