/*
 * Renders a list of parsed ReleaseNotes as one text block. Write merges every entry's NewFeatures
 * and Bugs into two lists in input order. WriteToString then emits a "##" release heading with a
 * <Note> block and the date, a "### New" section and a "### Bug" section each only when non-empty,
 * and a closing "---" line. Every line break is CRLF.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace HalBot.ReleaseNotes
{
    internal static class WriteReleaseNotes
    {
        /// <summary>
        /// Used for every break, so the output has CRLF endings on any platform.
        /// </summary>
        private const string RELNOTES_NEWLINE = "\r\n";

        internal static string Write(string releaseNumber, DateTime dateTime, List<HalBot.ReleaseNotes.ReleaseNotes> releaseNotes)
        {
            List<string> newFeatures;
            List<string> bugs;
            ClassifyReleaseNotes(releaseNotes, out newFeatures, out bugs);

            return WriteToString(releaseNumber, dateTime, newFeatures, bugs);
        }

        static string WriteToString(string releaseNumber, DateTime dateTime, 
            List<string> newFeatures, List<string> bugs)
        {
            StringBuilder result = new StringBuilder();

            WriteHead(releaseNumber, dateTime, result);

            if (newFeatures != null &&
                newFeatures.Count > 0)
            {
                WriteTypeOfFeatureHeader("New", result);
                WriteFeaturesList(newFeatures, result);
            }

            if (bugs != null &&
                bugs.Count > 0)
            {
                WriteTypeOfFeatureHeader("Bug", result);
                WriteFeaturesList(bugs, result);
            }

            WriteEnd(result);

            return result.ToString();
        }

        static void WriteHead(
            string releaseNumber, DateTime dateTime, StringBuilder builder)
        {
            // With release "1.2" this gives "## 1.2", a blank line, "<Note>", "  **Public** | "
            // plus the date, "</Note>" and a blank line; in a custom date format "/" becomes the
            // current culture's date separator.
            builder.Append(
                string.Format("## {1}{0}{0}<Note>{0}  **Public** | {2:yyyy/MM/dd}{0}</Note>{0}{0}",
                    RELNOTES_NEWLINE,
                    releaseNumber,
                    dateTime));
        }

        static void WriteTypeOfFeatureHeader(string typeOfFeature, StringBuilder builder)
        {
            builder.Append(string.Format("### {1}{0}{0}", RELNOTES_NEWLINE, typeOfFeature));
        }

        /// <summary>
        /// Each entry is trimmed and followed by two CRLFs, which leaves a blank line between
        /// entries.
        /// </summary>
        static void WriteFeaturesList(List<string> features, StringBuilder builder)
        {
            foreach (string feature in features)
            {
                builder.Append(feature.Trim());
                builder.Append(RELNOTES_NEWLINE);
                builder.Append(RELNOTES_NEWLINE);
            }
        }

        static void WriteEnd(StringBuilder builder)
        {
            builder.Append("---");
            builder.Append(RELNOTES_NEWLINE);
        }

        /// <summary>
        /// Concatenates in list order: all new features of the first ReleaseNotes come before those
        /// of the second, and the same holds for bugs.
        /// </summary>
        static void ClassifyReleaseNotes(List<ReleaseNotes> releaseNotes,
            out List<string> newFeatures, out List<string> bugs)
        {
            newFeatures = new List<string>();
            bugs = new List<string>();

            foreach (ReleaseNotes releaseNote in releaseNotes)
            {
                newFeatures.AddRange(releaseNote.NewFeatures);
                bugs.AddRange(releaseNote.Bugs);
            }
        }
    }
}
