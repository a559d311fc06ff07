namespace Codice.Client.IssueTracker
{
    /// <summary>
    /// The entry point the host loads for each issue tracker: it completes a stored
    /// configuration with the tracker's parameters and builds the extension from it.
    /// </summary>
    public interface IPlasticIssueTrackerExtensionFactory
    {
        IssueTrackerConfiguration GetConfiguration(IssueTrackerConfiguration storedConfiguration);

        IPlasticIssueTrackerExtension GetIssueTrackerExtension(
            IssueTrackerConfiguration configuration);

        string GetIssueTrackerName();
    }
}
