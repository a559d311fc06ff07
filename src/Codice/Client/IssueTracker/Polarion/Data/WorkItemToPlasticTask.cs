/*
 * Converts deserialized work items into PlasticTask objects, skipping null entries and entries
 * without attributes, and maps each item's id, title, description, status and comma-joined
 * assignee ids.
 */
using System.Collections.Generic;
using System.Linq;

namespace Codice.Client.IssueTracker.Polarion.Data
{
    static class WorkItemToPlasticTask
    {
        internal static List<PlasticTask> ConvertWorkItems(WorkItems workItems, string trackerPrefix, bool bRemoveTrackerPrefix)
        {
            List<PlasticTask> result = new List<PlasticTask>();

            // A null input yields an empty list.
            if (workItems is null)
            {
                return result;
            }

            foreach (var i in workItems.Data)
            {
                if (i is null)
                {
                    continue;
                }

                // ConvertWorkItem reads Attributes unchecked, so such items are filtered out here.
                if (i.Attributes is null)
                {
                    continue;
                }

                result.Add(ConvertWorkItem(i, trackerPrefix, bRemoveTrackerPrefix));
            }

            return result;
        }

        internal static PlasticTask ConvertWorkItem(WorkItemData data, string trackerPrefix, bool bRemoveTaskPrefix)
        {
            if (data is null)
            {
                return null;
            }

            // Removing the prefix also drops the next character: prefix "WI" and id "WI-42" give
            // task id "42".
            string taskId = bRemoveTaskPrefix && data.Attributes.Id.StartsWith(trackerPrefix) ?
                data.Attributes.Id.Substring(trackerPrefix.Length + 1) :
                data.Attributes.Id;

            // Null if any link in the chain is missing; Owner then becomes an empty string.
            IEnumerable<string> assigneesAsList = data.Relationships?.Assignee?.Data?.
                Select(x => x.Id);

            return new PlasticTask
            {
                Id = taskId,
                Title = data.Attributes.Title,
                Description = data.Attributes.Description?.Value,
                Status = data.Attributes.Status,
                Owner = assigneesAsList is null ? string.Empty : string.Join(",", assigneesAsList)
            };
        }
    }
}
