namespace Codice.Client.IssueTracker
{
    /// <summary>
    /// A named setting of an issue tracker. A global one is shared by every user of the
    /// repository; the others (user, password...) belong to each user.
    /// </summary>
    public class IssueTrackerConfigurationParameter
    {
        public string Name { get; set; }
        public string Value { get; set; }
        public IssueTrackerConfigurationParameterType Type { get; set; }
        public bool IsGlobal { get; set; }

        public IssueTrackerConfigurationParameter()
        {
        }

        public IssueTrackerConfigurationParameter(
            string name,
            string value,
            IssueTrackerConfigurationParameterType type,
            bool isGlobal)
        {
            Name = name;
            Value = value;
            Type = type;
            IsGlobal = isGlobal;
        }
    }
}
