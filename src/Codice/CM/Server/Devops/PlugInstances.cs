using System;
using System.Collections.Generic;
using System.Net.Http;

using Codice.CM.Common;
using Codice.LogWrapper;

using Codice.CM.Server.Net;

namespace Codice.CM.Server.Devops
{
    /// <summary>
    /// Represents a collection of running plug instances for a specific organization.
    /// </summary>
    /// <remarks>
    /// Each organization has its own <see cref="PlugInstances"/> instance, even if no cloud edition
    /// is used. In that case a default instance is used to contain the running plugs.
    /// </remarks>
    public class PlugInstances
    {
        /// <summary>
        /// Builds and registers a plug instance based on the provided plug configuration.
        /// Depending on the plug type, this method will instantiate the corresponding plug object (such as BambooPlug, JiraPlug, TtsPlug, etc.),
        /// perform relevant security and type checks, and add the plug instance to the appropriate internal collection.
        /// </summary>
        /// <param name="orgId">The organization id this plug will be built for.</param>
        /// <param name="config">The plug configuration containing the plug type and related settings.</param>
        /// <param name="plugOperationsDevOpsThrottle">Throttle to limit concurrent plug operations.</param>
        /// <param name="plugHttpClient">The HTTP client to be used for external plug requests.</param>
        /// <param name="allowedInternalNetworks">The set of internal networks allowed for connections.</param>
        /// <exception cref="NotImplementedException">Thrown if the plug type is not supported.</exception>
        public void BuildAndRegisterPlugInstanceFromConfig(
            uint orgId,
            PlugConfig config,
            DevOpsThrottle plugOperationsDevOpsThrottle,
            HttpClient plugHttpClient,
            AllowedInternalNetworks allowedInternalNetworks)
        {
            // Each case validates the config before building the plug, so a plug with a blocked
            // host or a wrong type never reaches a collection. The match on config.Plug is ordinal
            // and case-sensitive, so "Jira" falls to the default case.
            switch (config.Plug)
            {
                case "bamboo":
                {
                    // The host check runs before the type assert and before Build, so a rejected
                    // URL throws before any plug is created around the shared HTTP client.
                    CheckUrlIsAllowed(config);
                    CmAssert.AssertAreEqual(
                        PlugType.ContinuousIntegration,
                        config.Type,
                        "Bamboo plug need to be continuous integration type.");

                    // Bamboo and TeamCity receive only the throttle's semaphore. Jira and Jenkins
                    // receive the whole DevOpsThrottle.
                    BambooPlug plug = BambooPlug.Build(
                        config.Configuration,
                        plugOperationsDevOpsThrottle.Semaphore,
                        plugHttpClient);
                    lock (mLock)
                    {
                        // Dictionary.Add throws on a duplicate key, so starting a name already
                        // registered here fails until StopPlug removes it. Keys are
                        // case-sensitive, and names are unique only within one collection.
                        mCiPlugs.Add(config.Name, plug);
                    }
                }
                break;

                case "jira":
                {
                    CheckUrlIsAllowed(config);
                    CmAssert.AssertAreEqual(
                        PlugType.IssueTracker,
                        config.Type,
                        "Jira plug need to be issue tracker type.");

                    JiraPlug plug = JiraPlug.Build(
                        config.Configuration,
                        plugOperationsDevOpsThrottle,
                        plugHttpClient);
                    lock (mLock)
                    {
                        mIssueTrackerPlugs.Add(config.Name, plug);
                    }
                }
                break;

                // Polarion, webhook and trac configs are recognized but always rejected here.
                // StartPlugForOrganization catches the exception and logs it.
                case "polarion":
                {
                    throw new NotImplementedException("polarion plug instance not supported");
                }

                case "tts":
                {
                    // The organization allow-list check comes first, so an organization that is
                    // not allowed gets the same NotImplementedException as an unsupported plug,
                    // before any URL is looked at.
                    CheckHalbotAllowedForOrganization(orgId, config.Plug);
                    CheckUrlIsAllowed(config);
                    CmAssert.AssertAreEqual(
                        PlugType.IssueTracker,
                        config.Type,
                        "TTS plug need to be issue tracker type.");

                    TtsPlug plug = TtsPlug.Build(
                        config.Configuration,
                        plugOperationsDevOpsThrottle.Semaphore);
                    lock (mLock)
                    {
                        mIssueTrackerPlugs.Add(config.Name, plug);
                    }
                }
                break;

                case "hal":
                {
                    // Like tts, hal is only built for organizations on the allow list.
                    CheckHalbotAllowedForOrganization(orgId, config.Plug);
                    CmAssert.AssertAreEqual(
                        PlugType.ContinuousIntegration,
                        config.Type,
                        "Hal plug needs to be CI type.");

                    HalPlug plug = HalPlug.Build(
                        config.Configuration,
                        plugOperationsDevOpsThrottle.Semaphore);
                    lock (mLock)
                    {
                        mCiPlugs.Add(config.Name, plug);
                    }
                }
                break;

                case "slack":
                {
                    CmAssert.AssertAreEqual(
                        PlugType.Notifier,
                        config.Type,
                        "Slack plug need to be notifier type.");

                    SlackPlug plug = SlackPlug.Build(
                        config.Configuration,
                        plugOperationsDevOpsThrottle.Semaphore);
                    lock (mLock)
                    {
                        mNotifierPlugs.Add(config.Name, plug);
                    }
                }
                break;

                case "email":
                {
                    // The SMTP host is checked against the networks from server configuration. The
                    // allowedInternalNetworks argument is handed to the plug itself.
                    CheckSmtpServerIsAllowed(config);
                    CmAssert.AssertAreEqual(
                        PlugType.Notifier,
                        config.Type,
                        "Email plug need to be notifier type.");
                    EmailPlug plug = EmailPlug.Build(
                        config.Configuration,
                        plugOperationsDevOpsThrottle.Semaphore,
                        allowedInternalNetworks);
                    lock (mLock)
                    {
                        mNotifierPlugs.Add(config.Name, plug);
                    }
                }
                break;

                case "webhook":
                {
                    throw new NotImplementedException("webhook plug instance not supported");
                }

                case "jenkins":
                {
                    CheckUrlIsAllowed(config);
                    CmAssert.AssertAreEqual(
                        PlugType.ContinuousIntegration,
                        config.Type,
                        "Jenkins plug need to be continuous integration type.");

                    JenkinsPlug plug = JenkinsPlug.Build(
                        config.Configuration,
                        plugOperationsDevOpsThrottle,
                        plugHttpClient);
                    lock (mLock)
                    {
                        mCiPlugs.Add(config.Name, plug);
                    }
                }
                break;

                case "teamcity":
                {
                    CheckUrlIsAllowed(config);
                    CmAssert.AssertAreEqual(
                        PlugType.ContinuousIntegration,
                        config.Type,
                        "Teamcity plug need to be CI type.");

                    TeamCityPlug plug = TeamCityPlug.Build(
                        config.Configuration,
                        plugOperationsDevOpsThrottle.Semaphore,
                        plugHttpClient);
                    lock (mLock)
                    {
                        mCiPlugs.Add(config.Name, plug);
                    }
                }
                break;

                case "trac":
                {
                    throw new NotImplementedException("trac plug instance not supported");
                }

                // Any other plug name ends here, including casing variants of the names above.
                default:
                {
                    throw new NotImplementedException("Plug instance not supported");
                }
            }
        }

        /// <summary>
        /// Retrieves a list of the names of all currently registered plugs.
        /// </summary>
        /// <remarks>
        /// Names are grouped by kind of plug
        /// </remarks>
        /// <returns>
        /// List of names of all registered plugs.
        /// </returns>
        public List<string> GetRegisteredPlugs()
        {
            // The result is a new list, so callers can enumerate it while plugs are registered or
            // removed.
            lock (mLock)
            {
                var names = new List<string>();

                // Order is issue trackers, then notifiers, then CI. A name present in two
                // collections appears once for each.
                names.AddRange(mIssueTrackerPlugs.Keys);
                names.AddRange(mNotifierPlugs.Keys);
                names.AddRange(mCiPlugs.Keys);

                return names;
            }
        }

        /// <summary>
        /// Unregisters a plug by its name.
        /// </summary>
        /// <param name="name">The name of the plug to unregister.</param>
        public void UnregisterPlug(string name)
        {
            lock (mLock)
            {
                // Removal stops at the first collection holding the name, in the same order as
                // GetRegisteredPlugs. A name held in two collections needs two calls. An unknown
                // name is a no-op.
                if (mIssueTrackerPlugs.Remove(name))
                    return;

                if (mNotifierPlugs.Remove(name))
                    return;

                mCiPlugs.Remove(name);
            }
        }

        /// <summary>
        /// Retrieves an issue tracker plug instance by its name.
        /// If there is no issue tracker plug associated with the given name then <c>null</c> will be returned.
        /// </summary>
        /// <param name="name">The name of the plug instance to retrieve.</param>
        /// <returns>An <see cref="IIssueTrackerPlug"/> instance if found; otherwise, <c>null</c>.</returns>
        public IIssueTrackerPlug GetIssueTrackerPlug(string name)
        {
            lock (mLock)
            {
                // An unknown name yields null rather than an exception. The lock covers only the
                // lookup, so the returned plug is used outside it.
                if (!mIssueTrackerPlugs.TryGetValue(name, out IIssueTrackerPlug plug))
                    return null;
                return plug;
            }
        }

        /// <summary>
        /// Retrieves a notifier plug instance by its name.
        /// If there is no notifier plug associated with the given name then <c>null</c> will be returned.
        /// </summary>
        /// <param name="name">The name of the plug instance to retrieve.</param>
        /// <returns>An <see cref="INotifierPlug"/> instance if found; otherwise, <c>null</c>.</returns>
        public INotifierPlug GetNotifierPlug(string name)
        {
            lock (mLock)
            {
                if (!mNotifierPlugs.TryGetValue(name, out INotifierPlug plug))
                    return null;
                return plug;
            }
        }

        /// <summary>
        /// Retrieves a continuous integration (CI) plug instance by its name.
        /// If there is no CI plug associated with the given name then <c>null</c> will be returned.
        /// </summary>
        /// <param name="name">The name of the plug instance to retrieve.</param>
        /// <returns>An <see cref="IContinuousIntegrationPlug"/> instance if found; otherwise, <c>null</c>.</returns>
        public IContinuousIntegrationPlug GetContinuousIntegrationPlug(string name)
        {
            lock (mLock)
            {
                if (!mCiPlugs.TryGetValue(name, out IContinuousIntegrationPlug plug))
                    return null;
                return plug;
            }
        }

        private static void CheckHalbotAllowedForOrganization(uint orgId, string plug)
        {
            Organizations organizationsIfConfigured = Organizations.GetIfConfigured();
            string orgName = organizationsIfConfigured == null ?
                "@NO_ORGANIZATIONS@" :
                Organizations.GetOrganizationNameFromId(organizationsIfConfigured, orgId);
            if (HalbotOrganizationsAllowList.Contains(
                ServerConf.Get().GetHalbotAllowedOrganizations(), orgName))
                return;

            // Logged as Fatal before throwing. The message names the organization only when
            // organizations are configured.
            mLog.Fatal(organizationsIfConfigured == null ?
                $"The server is trying to use the '{plug}' plug instance" :
                $"Organization '{orgName}' is trying to use the '{plug}' plug instance");
            throw new NotImplementedException("Plug instance not supported: " + plug);
        }

        /// <summary>
        /// The raw Configuration text is inspected. The allowed networks are parsed again on every
        /// check, so a changed setting applies to the next plug built.
        /// </summary>
        private static void CheckUrlIsAllowed(PlugConfig config)
        {
            if (!CheckPlugDestination.IsUrlBlocked(
                config.Configuration,
                GetCloudDevOpsAllowedInternalNetworks()))
                return;

            // The message carries the plug name, not the rejected URL.
            throw new Exception(
                string.Format(
                    "The url of the plug '{0}' must point to a public host",
                    config.Name));
        }

        private static void CheckSmtpServerIsAllowed(PlugConfig config)
        {
            if (!CheckPlugDestination.IsSmtpServerBlocked(
                config.Configuration,
                GetCloudDevOpsAllowedInternalNetworks()))
                return;

            throw new Exception(
                string.Format(
                    "The smtpServer of the plug '{0}' must be a public host",
                    config.Name));
        }

        private static AllowedInternalNetworks GetCloudDevOpsAllowedInternalNetworks()
        {
            return AllowedInternalNetworks.Parse(
                ServerConf.Get().GetCloudDevOpsAllowedInternalNetworks());
        }

        /// <summary>
        /// One lock guards all three dictionaries, so a plug is never visible in a half-updated
        /// state across them.
        /// </summary>
        readonly object mLock = new object();
        readonly Dictionary<string, IIssueTrackerPlug> mIssueTrackerPlugs = 
            new Dictionary<string, IIssueTrackerPlug>();
        readonly Dictionary<string, INotifierPlug> mNotifierPlugs = 
            new Dictionary<string, INotifierPlug>();
        readonly Dictionary<string, IContinuousIntegrationPlug> mCiPlugs = 
            new Dictionary<string, IContinuousIntegrationPlug>();

        static readonly ILog mLog = LogManager.GetLogger("Devops");
    }
}
