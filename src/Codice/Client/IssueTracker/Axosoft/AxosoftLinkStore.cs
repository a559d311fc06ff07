/*
 * Holds the configured mapping between local id prefixes and tracker item kinds. At construction
 * it reads the four prefix settings in the order defects, tasks, features, incidents. It keeps a
 * link for each kind that has both a non-empty prefix and a default link. Lookups scan the list
 * and return the first match, or empty text or null when none matches.
 */
using System.Collections.Generic;

namespace Codice.Client.IssueTracker.Axosoft
{
    internal class AxosoftLinkStore
    {
        IssueTrackerConfiguration mConfig;
        List<AxosoftConfigurationLink> mLinks;

        internal AxosoftLinkStore(IssueTrackerConfiguration config)
        {
            mConfig = config;
            BuildConfigurationLinks(config);
        }

        /// <summary>
        /// Matches AxosoftObject exactly, case included.
        /// </summary>
        internal string GetPlasticPrefix(string axosoftObject)
        {
            foreach (AxosoftConfigurationLink link in mLinks)
            {
                if (link.AxosoftObject == axosoftObject)
                    return link.PlasticPrefix;
            }

            return System.String.Empty;
        }

        internal string GetServiceName(string axosoftObject)
        {
            foreach (AxosoftConfigurationLink link in mLinks)
            {
                if (link.AxosoftObject == axosoftObject)
                    return link.AxosoftService;
            }

            return System.String.Empty;
        }

        /// <summary>
        /// Checks prefixes in setup order, so when one prefix begins another the earlier kind wins.
        /// For example, with defects "d" and tasks "dt", id "dt5" resolves to defects.
        /// </summary>
        internal AxosoftConfigurationLink GetOnTimeLinkFromId(string id)
        {
            foreach (AxosoftConfigurationLink link in mLinks)
            {
                if (id.StartsWith(link.PlasticPrefix))
                    return link;
            }

            return null;
        }

        void BuildConfigurationLinks(IssueTrackerConfiguration config)
        {
            mLinks = new List<AxosoftConfigurationLink>();

            string[] prefixParams = new string[]
            {
                AxosoftConfigurationParameters.DEFECTS_PREFIX_PARAM,
                AxosoftConfigurationParameters.TASKS_PREFIX_PARAM,
                AxosoftConfigurationParameters.FEATURES_PREFIX_PARAM,
                AxosoftConfigurationParameters.INCIDENTS_PREFIX_PARAM
            };

            foreach (string prefixParam in prefixParams)
            {
                AxosoftConfigurationLink defectsLink = BuildLink(config, prefixParam);
                if (defectsLink != null)
                    mLinks.Add(defectsLink);
            }
        }

        /// <summary>
        /// Returns null when the setting is empty or no default link exists for the key; otherwise
        /// it stores the configured prefix on the returned link.
        /// </summary>
        AxosoftConfigurationLink BuildLink(
            IssueTrackerConfiguration config,
            string parameterKey)
        {
            string prefix = config.GetValue(parameterKey);

            if (string.IsNullOrEmpty(prefix))
                return null;

            AxosoftConfigurationLink axosoftConfigLink =
                AxosoftDefaultLinks.GetDefaultAxosoftLink(parameterKey);

            if (axosoftConfigLink == null)
                return null;

            axosoftConfigLink.PlasticPrefix = prefix;
            return axosoftConfigLink;
        }
    }
}
