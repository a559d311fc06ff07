/*
 * Builds the URL rewrite options that apply the legacy ViewChanges and item-details redirect rules
 * in the order they are added.
 */
using Microsoft.AspNetCore.Rewrite;

namespace WebAdmin
{
    internal static class RedirectionBuilder
    {
        internal static RewriteOptions BuildRewriteOptions()
        {
            RewriteOptions options = new RewriteOptions()
                .Add(new ViewChangesRedirectRule())
                .Add(new ItemDetailsRedirectRule());

            return options;
        }
    }
}
