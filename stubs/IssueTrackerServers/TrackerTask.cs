// Stand-in data: a task as the stand-in issue-tracker servers keep it.
namespace IssueTrackerServers
{
    public class TrackerTask
    {
        public string Id;
        public string Title;
        public string Description;
        public string Status;
        public string Owner;
        public string Resolution;
    }
}
