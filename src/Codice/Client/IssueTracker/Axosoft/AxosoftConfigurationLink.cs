/*
 * Pairs a tracker object kind with its configured prefix and service path.
 */
namespace Codice.Client.IssueTracker.Axosoft
{
    internal class AxosoftConfigurationLink
    {
        internal string AxosoftObject;
        internal string PlasticPrefix;
        internal string AxosoftService;
        internal string AxosoftURI;
    }
}
