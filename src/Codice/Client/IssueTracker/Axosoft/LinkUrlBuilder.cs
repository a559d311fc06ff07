/*
 * Builds endpoint URLs by plain concatenation with the root URL, adding no separator, so a root
 * ending in "/" produces a double slash.
 */
namespace Codice.Client.IssueTracker.Axosoft
{
    internal class LinkUrlBuilder
    {
        string mBaseUrl;
        AxosoftLinkStore mLinkStore;

        internal LinkUrlBuilder(string baseUrl, AxosoftLinkStore linkStore)
        {
            mBaseUrl = baseUrl;
            mLinkStore = linkStore;
        }

        internal string GetUrl(string relativeUrl)
        {
            return mBaseUrl + relativeUrl;
        }

        /// <summary>
        /// A kind unknown to the link store yields the bare root URL.
        /// </summary>
        internal string GetServiceUrl(string axosoftId)
        {
            return mBaseUrl + mLinkStore.GetServiceName(axosoftId);
        }
    }
}
