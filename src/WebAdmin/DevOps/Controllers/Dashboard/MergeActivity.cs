/*
 * Holds a mergebot's merge activity: per-day merge counts for a graph, and individual merges with
 * their branch name and report properties. All fields are readonly and set once in the
 * constructors, but the lists are stored as passed, so anyone holding them can still change their
 * contents.
 */
using System;
using System.Collections.Generic;
using Codice.CM.Server.Devops;

namespace WebAdmin.DevOps.Controllers.Dashboard
{
    public class MergeActivity
    {
        public readonly List<Day> LastDays;
        public readonly List<Merge> Merges;

        public MergeActivity(
            List<Day> lastDays,
            List<Merge> merges)
        {
            LastDays = lastDays;
            Merges = merges;
        }

        public class Day
        {
            public readonly DateTime Date;
            public readonly int Merges;

            public Day(DateTime date, int merges)
            {
                Date = date;
                Merges = merges;
            }
        }

        public class Merge
        {
            public readonly DateTime Timestamp;
            public readonly string BranchName;
            public readonly List<MergeReport.Entry> Properties;

            public Merge(
                DateTime timestamp,
                string branchName,
                List<MergeReport.Entry> properties)
            {
                Timestamp = timestamp;
                BranchName = branchName;
                Properties = properties;
            }
        }
    }
}
