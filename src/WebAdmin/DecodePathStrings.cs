/*
 * Recovers a route parameter from the raw request target rather than from the already-routed
 * value, so the caller gets one explicit URL decode of what the client sent. The public overload
 * reads the template of the matched endpoint. The internal overload turns that template into an
 * anchored regex, matches it against the raw path, and returns both the decoded and the encoded
 * capture. Built regexes are cached by template text and shared across requests.
 */
using System;
using System.Linq;
using System.Text.RegularExpressions;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Http.Features;
using Microsoft.AspNetCore.Routing;
using Microsoft.AspNetCore.Routing.Patterns;

namespace WebAdmin
{
    internal class DecodePathStrings
    {
        public static string GetRouteValue(HttpContext httpContext, string key)
        {
            // Null when routing has not chosen an endpoint or the endpoint is not a RouteEndpoint,
            // which ends the lookup with null.
            string routeTemplate = (httpContext.Features.Get<IEndpointFeature>()?.Endpoint as RouteEndpoint)?.RoutePattern.RawText;
            if (routeTemplate == null)
            {
                return null;
            }
            (string, string)? routeValue = GetRouteValue(httpContext, routeTemplate, key);
            if (!routeValue.HasValue)
            {
                return null;
            }

            return routeValue.Value.Item1;
        }

        internal static (string RouteValue, string OriginalRouteValue)? GetRouteValue(HttpContext httpContext, string routeTemplate, string key)
        {
            HttpRequest request = httpContext.Request;
            string rawPathAndQuery = httpContext.Features.Get<IHttpRequestFeature>()?.RawTarget;
            // RawTarget carries the path and query exactly as sent; building a Uri and taking
            // AbsolutePath drops the query, so the anchored regex sees only the path.
            string requestUrl = new Uri($"{request.Scheme}://{request.Host}{rawPathAndQuery}").AbsolutePath;

            Match regexMatch = ConvertRouteTemplateToRegex(routeTemplate).Match(requestUrl);
            if (!regexMatch.Success)
            {
                return null;
            }

            string routeValueEncoded = regexMatch.Groups[key].Value;
            // HttpUtility.UrlDecode also turns '+' into a space, so the decoded and original
            // values can differ even without percent escapes.
            string routeValueDecoded = System.Web.HttpUtility.UrlDecode(routeValueEncoded);
            return (RouteValue: routeValueDecoded, OriginalRouteValue: routeValueEncoded);
        }

        private static Regex ConvertRouteTemplateToRegex(string routeTemplate)
        {
            if (mTemplateRegexCache.TryGetValue(routeTemplate, out Regex regex))
            {
                return regex;
            }

            RoutePattern pattern = RoutePatternFactory.Parse(routeTemplate);

            // For example, "repos/{repoName}" becomes "/repos/(?<repoName>[^/]+)", which is then
            // wrapped in ^ and $ below.
            string routePattern = pattern.PathSegments.Aggregate(string.Empty, (pattern, segment) => pattern + SegmentPartAsRegexGroup(segment));

            regex = new Regex($"^{routePattern}$", RegexOptions.IgnoreCase | RegexOptions.Compiled);
            // TryAdd keeps whichever regex wins a concurrent race; both are built from the same
            // template, so either one serves.
            mTemplateRegexCache.TryAdd(routeTemplate, regex);
            return regex;
        }

        private static readonly System.Collections.Concurrent.ConcurrentDictionary<string, Regex> mTemplateRegexCache = new System.Collections.Concurrent.ConcurrentDictionary<string, Regex>();

        // NOTE: At this time only one path segment part is supported.
        internal static string SegmentPartAsRegexGroup(RoutePatternPathSegment segment) =>
            segment.Parts[0] switch
            {
                RoutePatternLiteralPart literal => $@"/{literal.Content}",
                RoutePatternParameterPart parameter =>
                    $@"/{(parameter.IsOptional ? "?" : "")}(?<{parameter.Name}>{(parameter.IsCatchAll ? ".*" : "[^/]+")}){(parameter.IsOptional ? "?" : "")}",
                _ => throw new NotSupportedException("Segment type not supported.")
            };
    }
}
