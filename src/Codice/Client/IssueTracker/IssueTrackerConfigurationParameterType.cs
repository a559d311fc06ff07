namespace Codice.Client.IssueTracker
{
    /// <summary>
    /// How the host shows and checks a configuration parameter.
    /// </summary>
    public enum IssueTrackerConfigurationParameterType
    {
        Text,
        String,
        NonEmptyString,
        Host,
        User,
        Password,
        Boolean,
        BranchPrefix,
        Label,
        Separator,
        Advanced,
        Hidden
    }
}
