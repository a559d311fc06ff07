/*
 * Razor helpers, called as extensions on IHtmlHelper, that render labels for an authentication
 * working mode. SEIDSpan shows the mode's name from SEIDWorkingModeDescription.GetName.
 * SEIDSecuritySpan shows either "Secure" or "Good for testing only", depending on IsSecure.
 */
using Codice.CM.Common;

using Microsoft.AspNetCore.Html;
using Microsoft.AspNetCore.Mvc.Rendering;

namespace WebAdmin.Configuration.Helpers
{
    public static class SEIDHelpers
    {
          public static IHtmlContent SEIDSpan(
            this IHtmlHelper helper,
            SEIDWorkingMode mode)
        {
            var result = new HtmlContentBuilder();

            // AppendHtml writes the text without encoding. For a mode that GetName does not know,
            // it returns null, and string.Format renders that as an empty span.
            result.AppendHtml(string.Format(
                "<span class='label label-info'>{0}</span>",
                SEIDWorkingModeDescription.GetName(mode)));

            return result;
        }

        public static IHtmlContent SEIDSecuritySpan(
            this IHtmlHelper helper,
            SEIDWorkingMode mode)
        {
            var result = new HtmlContentBuilder();

            result.AppendHtml(IsSecure(mode) ?
                ("<span class='label label-success'>Secure</span>") :
                ("<span class='label label-danger'>Good for testing only</span>"));

            return result;
        }

        static bool IsSecure(SEIDWorkingMode mode)
        {
            switch (mode)
            {
                case SEIDWorkingMode.NameWorkingMode:
		case SEIDWorkingMode.NameIDWorkingMode:
                    return false;
                case SEIDWorkingMode.LDAPWorkingMode:
                case SEIDWorkingMode.ADWorkingMode:
                case SEIDWorkingMode.UPWorkingMode:
                case SEIDWorkingMode.SAMLWorkingMode:
                    return true;
            }

            // Modes that have no case fall through to here, so they are labeled as good for
            // testing only.
            return false;
        }
    }
}
