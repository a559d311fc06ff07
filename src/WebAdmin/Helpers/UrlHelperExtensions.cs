/*
 * Rebuilds the URL of the current request as path plus query string, with no scheme or host, for
 * example "/devops/plugs?page=2".
 */
using Microsoft.AspNetCore.Mvc;

namespace WebAdmin.Helpers
{
    public static class UrlHelperExtensions
    {
        public static string Current(this IUrlHelper urlHelper)
        {
            return urlHelper.ActionContext.HttpContext.Request.Path + urlHelper.ActionContext.HttpContext.Request.QueryString;
        }
    }
}
