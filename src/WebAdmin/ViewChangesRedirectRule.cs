/*
 * Implements an ASP.NET Core rewrite rule that answers a matching legacy request with a 302 and
 * ends the response. Every other request continues through the pipeline.
 */
using System.Text.RegularExpressions;

using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Rewrite;
using Microsoft.Net.Http.Headers;

using Codice.CM.Common;

namespace WebAdmin
{
    // Redirects a request from the old WebApi format
    // http://server/<repoName>/ViewChanges?changeset=<changeset>
    // to the new API format
    // http://server/webui/repos/<repoName>/diff/changeset/<changeset>
    internal class ViewChangesRedirectRule : IRule
    {
        /// <summary>
        /// When the request does not match, the rule returns without touching context.Result, so
        /// the remaining rules and the pipeline proceed normally.
        /// </summary>
        void IRule.ApplyRule(RewriteContext context)
        {
            HttpRequest request = context.HttpContext.Request;
            if (!IsViewChangesRequest(
                    request,
                    out string repoName,
                    out string changesetNumber))
                return;

            context.HttpContext.Response.StatusCode = StatusCodes.Status302Found;
            context.Result = RuleResult.EndResponse;

            context.HttpContext.Response.Headers[HeaderNames.Location] =
                $"{request.Scheme}://{request.Host}/webui/repos/{repoName}/diff/changeset/{changesetNumber}";
        }

        /// <summary>
        /// Requires exactly one query key, 'changeset', and a path ending in '/ViewChanges'; any
        /// extra query parameter rejects the request. '/main/ViewChanges?changeset=42' yields repo
        /// 'main' and changeset '42'. The greedy group keeps slashes, so '/a/b/ViewChanges' gives
        /// repo 'a/b'.
        /// </summary>
        bool IsViewChangesRequest(
            HttpRequest request,
            out string repoName,
            out string changesetNumber)
        {
            repoName = null;
            changesetNumber = null;

            if ((request.Query.Count != 1) || (!request.Query.ContainsKey("changeset")))
                return false;

            Match m = mViewChangesRegex.Match(request.Path);
            if (!m.Success)
                return false;

            changesetNumber = request.Query["changeset"];
            repoName = m.Groups[1].Value;

            return true;
        }

        static Regex mViewChangesRegex = new Regex("^/(.+)/ViewChanges$");
    }
}
