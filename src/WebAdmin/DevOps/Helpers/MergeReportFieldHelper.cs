/*
 * Renders one merge report field as an HTML string: a span when the field has no Url, otherwise a
 * link that opens in a new tab. Both paths share the severity class, the tooltip rule and the
 * final step, which writes the built tag through the default HTML encoder, so the returned text is
 * finished markup.
 */
using System.IO;
using System.Text.Encodings.Web;

using Microsoft.AspNetCore.Mvc.Rendering;

namespace WebAdmin.DevOps.Helpers
{
    public class MergeReportFieldHelper
    {
        public static string MergeReportField(Models.MergeReportField field)
        {
            if (string.IsNullOrEmpty(field.Url))
                return BuildSpan(field);

            return BuildLink(field);
        }

        static string BuildSpan(Models.MergeReportField field)
        {
            TagBuilder tb = new TagBuilder("span");
            tb.AddCssClass(GetClassForSeverity(field.Severity));
            // Append adds DisplayText as encoded text, so angle brackets in it show literally
            // instead of forming tags.
            tb.InnerHtml.Append(field.DisplayText);

            if (NeedsTooltip(field))
                AddTooltip(tb, field);

            return ToString(tb);
        }

        static string BuildLink(Models.MergeReportField field)
        {
            TagBuilder tb = new TagBuilder("a");
            tb.MergeAttribute("href", field.Url);
            tb.MergeAttribute("target", "_blank");
            tb.AddCssClass(GetClassForSeverity(field.Severity));
            tb.InnerHtml.Append(field.DisplayText);

            if (NeedsTooltip(field))
                AddTooltip(tb, field);

            return ToString(tb);
        }

        static string GetClassForSeverity(Models.MergeReportFieldSeverity severity)
        {
            switch(severity)
            {
                case Models.MergeReportFieldSeverity.Success:
                    return "text-success";
                case Models.MergeReportFieldSeverity.Danger:
                    return "text-danger";
            }
            return string.Empty;
        }

        static void AddTooltip(TagBuilder builder, Models.MergeReportField field)
        {
            builder.MergeAttribute("data-toggle", "tooltip");
            builder.MergeAttribute("title", field.Text);
         }

        /// <summary>
        /// A tooltip is added only when Text is set and differs from DisplayText. For example, Text
        /// "feature/long-branch-name" shown as "feature/long..." gets a title holding the full
        /// text, while equal or empty Text adds nothing.
        /// </summary>
        static bool NeedsTooltip(Models.MergeReportField field)
        {
            if (string.IsNullOrEmpty(field.Text))
                return false;

            return field.Text != field.DisplayText;
        }

        static string ToString(TagBuilder content)
        {
            using (var stringWriter = new StringWriter())
            {
                content.WriteTo(stringWriter, HtmlEncoder.Default);
                return stringWriter.ToString();
            }
        }
    }
}
