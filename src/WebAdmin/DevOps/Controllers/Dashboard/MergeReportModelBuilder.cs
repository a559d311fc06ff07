/*
 * Turns merge activity into the dashboard model: a per-day chart and one report line for each
 * merge. Each line starts with a timestamp and a branch field. The merge's properties follow,
 * ordered by type rank and then by original position, and each is mapped to a field with a
 * severity. A line is Failed when any of its fields has Danger severity. The constants at the end
 * tie the entry type strings to the builders and to the sort rank.
 */
using System;
using System.Collections.Generic;

using Codice.CM.Server.Devops;

using WebAdmin.DevOps.Models;

namespace WebAdmin.DevOps.Controllers.Dashboard
{
    public static class MergeReportModelBuilder
    {
        public static DailyMergeReportModel BuildModel(MergeActivity mergeActivity)
        {
            DailyMergeReportModel dailyMergeReportModel = new DailyMergeReportModel();

            // The chart uses LastDays and the report lines use Merges, independently of each
            // other.
            dailyMergeReportModel.GraphModel = BuildGraphModel(mergeActivity.LastDays);
            dailyMergeReportModel.ReportLines = BuildReportLines(mergeActivity.Merges);

            return dailyMergeReportModel;
        }

        static DailyMergeReportGraphModel BuildGraphModel(List<MergeActivity.Day> lastDays)
        {
            List<string> weekDays = new List<string>(lastDays.Count);
            List<int> merges = new List<int>(lastDays.Count);

            foreach(MergeActivity.Day day in lastDays)
            {
                // The number of days picks the label format for every day. With seven or fewer the
                // weekday name is used, for example "Monday", and with more the short date is
                // used.
                weekDays.Add(GetWeekDayName(day, lastDays.Count));
                merges.Add(day.Merges);
            }

            return new DailyMergeReportGraphModel
            {
                WeekDays = weekDays,
                Merges = merges
            };
        }

        static string GetWeekDayName(MergeActivity.Day day, int total)
        {
            if(total <= 7)
            {
                return day.Date.DayOfWeek.ToString();
            }

            // The en-US culture keeps the output the same whatever the server culture. March 3
            // becomes "3-Mar".
            return day.Date.ToString("d-MMM", new System.Globalization.CultureInfo("en-US"));
        }

        static List<MergeReportLineModel> BuildReportLines(List<MergeActivity.Merge> merges)
        {
            List<MergeReportLineModel> mergeReportLines = new List<MergeReportLineModel>();
            foreach(MergeActivity.Merge merge in merges)
            {
                // Built first, because the line status is worked out from these fields.
                List<MergeReportField> reportFields = BuildReportLineFields(merge);

                mergeReportLines.Add(new MergeReportLineModel
                {
                    Fields = reportFields,
                    Status = GetReportLineStatus(reportFields)
                });
            }

            return mergeReportLines;
        }

        static List<MergeReportField> BuildReportLineFields(MergeActivity.Merge mergeReport)
        {
            List<MergeReportField> fields = new List<MergeReportField>();
            // The timestamp is always the first field, for example "03 Mar 14:05", and the branch
            // name is always the second.
            fields.Add(new MergeReportField
            {
                DisplayText = mergeReport.Timestamp.ToString(
                    "dd MMM HH:mm",
                    new System.Globalization.CultureInfo("en-US"))
            });

            fields.Add(new MergeReportField
            {
                DisplayText = mergeReport.BranchName
            });

            // This sorts the caller's Properties list in place. The comparer gets a copy made
            // before sorting, so original positions stay fixed while Sort rearranges the list.
            // List.Sort is not stable, so breaking ties by those positions keeps entries of the
            // same type in their arrival order.
            mergeReport.Properties.Sort(new MergeReportEntryByTypeComparer(
                new List<MergeReport.Entry>(mergeReport.Properties)));

            foreach (MergeReport.Entry property in mergeReport.Properties)
            {
                fields.Add(
                    BuildMergeReportField(property));
            }

            return fields;
        }

        /// <summary>
        /// An unrecognized type throws, and that stops the whole model build, not just the one
        /// line.
        /// </summary>
        static MergeReportField BuildMergeReportField(MergeReport.Entry property)
        {
            if (property.Type == TYPE_ISSUETRACKER)
            {
                return BuildIssueTrackerField(property);
            }
            else if (property.Type == TYPE_MERGE_OK)
            {
                return BuildSucceededMergeField(property);
            }
            else if (property.Type == TYPE_MERGE_FAILED)
            {
                return BuildFailedMergeField(property);
            }
            else if (property.Type == TYPE_BUILD_OK)
            {
                return BuildSucceededBuildField(property);
            }
            else if (property.Type == TYPE_BUILD_FAILED)
            {
                return BuildFailedBuildField(property);
            }
            else if (property.Type == TYPE_LABEL_OK)
            {
                return BuildSucceededLabelField(property);
            }
            else if (property.Type == TYPE_LABEL_FAILED)
            {
                return BuildFailedLabelField(property);
            }
            else if(property.Type == TYPE_NUMBER)
            {
                return BuildNumberField(property);
            }

            throw new Exception("Not supported type: " + property.Type);
        }

        /// <summary>
        /// The visible text is cut to 50 characters. The full text stays in Text.
        /// </summary>
        static MergeReportField BuildIssueTrackerField(MergeReport.Entry property)
        {
            return new MergeReportField
            {
                DisplayText = GetDisplayText(property.Text),
                Text = property.Text,
                Url = property.Link,
                Severity = MergeReportFieldSeverity.None
            };
        }

        static MergeReportField BuildSucceededMergeField(MergeReport.Entry property)
        {
            // The visible text is the type string itself. A Text other than "ok" is added as a
            // reason, so Text "manual" gives "merge_ok (reason: manual)".
            string merge = property.Type;
            if (property.Text != "ok")
            {
                merge += string.Format(" (reason: {0})", property.Text);
            }

            return new MergeReportField
            {
                DisplayText = property.Type,
                Text = merge,
                Url = property.Link,
                Severity = MergeReportFieldSeverity.Success
            };
        }

        /// <summary>
        /// Like a succeeded merge but with Danger severity, and the text passes through unchanged.
        /// </summary>
        static MergeReportField BuildFailedMergeField(MergeReport.Entry property)
        {
            return new MergeReportField
            {
                DisplayText = property.Type,
                Text = property.Text,
                Url = property.Link,
                Severity = MergeReportFieldSeverity.Danger
            };
        }

        /// <summary>
        /// Label and build fields share this shape and differ only in severity: Success for ok
        /// types, Danger for failed ones.
        /// </summary>
        static MergeReportField BuildSucceededLabelField(MergeReport.Entry property)
        {
            return new MergeReportField
            {
                DisplayText = property.Text,
                Text = property.Text,
                Url = property.Link,
                Severity = MergeReportFieldSeverity.Success
            };
        }

        static MergeReportField BuildFailedLabelField(MergeReport.Entry property)
        {
            return new MergeReportField
            {
                DisplayText = property.Text,
                Text = property.Text,
                Url = property.Link,
                Severity = MergeReportFieldSeverity.Danger
            };
        }

        static MergeReportField BuildSucceededBuildField(MergeReport.Entry property)
        {
            return new MergeReportField
            {
                DisplayText = property.Text,
                Text = property.Text,
                Url = property.Link,
                Severity = MergeReportFieldSeverity.Success
            };
        }

        static MergeReportField BuildFailedBuildField(MergeReport.Entry property)
        {
            return new MergeReportField
            {
                DisplayText = property.Text,
                Text = property.Text,
                Url = property.Link,
                Severity = MergeReportFieldSeverity.Danger
            };
        }

        static MergeReportField BuildNumberField(MergeReport.Entry property)
        {
            // Text "Tests" with Value 42 gives "Tests: 42". Number fields carry no link.
            string text = string.Format("{0}: {1}", property.Text, property.Value);

            return new MergeReportField
            {
                DisplayText = GetDisplayText(text),
                Text = text,
                Severity = MergeReportFieldSeverity.None,
            };
        }

        /// <summary>
        /// One Danger field makes the line Failed. Fields with Success or None severity leave it
        /// Ok.
        /// </summary>
        static MergeReportLineStatus GetReportLineStatus(List<MergeReportField> reportFields)
        {
            foreach (MergeReportField field in reportFields)
            {
                if (field.Severity == MergeReportFieldSeverity.Danger)
                {
                    return MergeReportLineStatus.Failed;
                }
            }

            return MergeReportLineStatus.Ok;
        }

        /// <summary>
        /// Text longer than 50 characters is cut to its first 50, trimmed, and given "..." at the
        /// end. A 60-character string therefore becomes at most 53 characters.
        /// </summary>
        static string GetDisplayText(string text)
        {
            if (text.Length <= 50)
            {
                return text;
            }

            return text.Substring(0, 50).Trim() + "...";
        }

        /// <summary>
        /// Orders entries by type rank first, then by position in the list snapshot taken before
        /// sorting.
        /// </summary>
        class MergeReportEntryByTypeComparer : IComparer<MergeReport.Entry>
        {
            internal MergeReportEntryByTypeComparer(List<MergeReport.Entry> entries)
            {
                mEntries = entries;
            }

            public int Compare(MergeReport.Entry xEntry, MergeReport.Entry yEntry)
            {
                if (xEntry == null && yEntry == null)
                    return 0;

                if (xEntry == null || yEntry == null)
                    return 1;

                // Entries that compare equal keep the same relative order.
                if (xEntry.Equals(yEntry))
                    return 0;

                if (xEntry.Type == yEntry.Type)
                {
                    // For the same type, the lower original index sorts first.
                    if(mEntries.IndexOf(xEntry) <= mEntries.IndexOf(yEntry))
                        return -1;

                    return 1;
                }

                // The rank gives the display order: issue tracker, merge, build, number, label.
                if (GetEntryTypeValue(xEntry.Type) <= GetEntryTypeValue(yEntry.Type))
                    return -1;

                return 1;
            }

            static int GetEntryTypeValue(string type)
            {
                if (type == TYPE_ISSUETRACKER)
                    return 1;

                if (type == TYPE_MERGE_OK)
                    return 2;

                if (type == TYPE_MERGE_FAILED)
                    return 3;

                if (type == TYPE_BUILD_OK)
                    return 4;

                if (type == TYPE_BUILD_FAILED)
                    return 5;

                if (type == TYPE_NUMBER)
                    return 6;

                if (type == TYPE_LABEL_OK)
                    return 7;

                if (type == TYPE_LABEL_FAILED)
                    return 8;

                // An unknown type gets rank 0 and sorts first, although building its field later
                // throws.
                return 0;
            }

            /// <summary>
            /// The snapshot of original positions is held separately from the list being sorted.
            /// </summary>
            List<MergeReport.Entry> mEntries;
        }

        /// <summary>
        /// These strings are compared exactly and case-sensitively with Entry.Type, both when
        /// dispatching and when ranking.
        /// </summary>
        const string TYPE_ISSUETRACKER = "issuetracker";
        const string TYPE_MERGE_OK = "merge_ok";
        const string TYPE_MERGE_FAILED = "merge_failed";
        const string TYPE_BUILD_OK = "build_ok";
        const string TYPE_BUILD_FAILED = "build_failed";
        const string TYPE_NUMBER = "number";
        const string TYPE_LABEL_FAILED = "label_failed";

        const string TYPE_LABEL_OK = "label_ok";
    }
}
