/*
 * Builds mergebot instances from stored configuration and keeps a per-organization registry of
 * them, with the trigger events each one listens to. BuildAndRegisterMergebotInstanceFromConfig
 * picks the bot kind from the config's Type string, resolves the bot's user session from its API
 * key, ensures a storage folder under the organization's devops path, constructs the bot and
 * registers it. Event dispatchers then ask for the subscribers of one event in one organization,
 * and UnregisterMergebot removes instances as they stop. Every access to mInstances happens under
 * mLock, while bot construction happens outside it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

using Codice.CM.Common;
using Codice.LogWrapper;

using SecurityManager;

using TrunkBot.Configuration;

using HalBot.Configuration;

using WebAdmin.WebApi.Models;
using WebAdmin.WebApi.Controllers.Authentication.Storage.ApiKeys;

namespace Codice.CM.Server.Devops
{
    internal class MergebotInstances
    {
        internal MergebotInstances(IGetPlugServicesForOrganization getPlugServicesForOrganization)
        {
            mGetPlugServicesForOrganization = getPlugServicesForOrganization;
        }

        public IMergebotService BuildAndRegisterMergebotInstanceFromConfig(
            uint orgId,
            string orgName,
            MergebotConfig mergebotConfig,
            string orgDevopsBasePath,
            DevOpsThrottle repositoryOperationsDevOpsThrottle)
        {
            // Filled by TryGetSEIDFromApiKey in whichever case runs. The bot's repository
            // operations and event tracking then act as that user.
            SEID userSEID = null;

            // Type matching is exact and case-sensitive; any other value falls through to the
            // NotImplementedException after the switch.
            switch (mergebotConfig.Type)
            {
                case "trunkbot":
                    var trunkConfiguration = TrunkBotConfiguration.BuildFromString(mergebotConfig.Configuration);

                    // A missing or unusable API key returns null rather than throwing, and the
                    // failure has already been logged.
                    if (!TryGetSEIDFromApiKey(orgId, trunkConfiguration.UserApiKey, mergebotConfig.Type, out userSEID))
                        return null;

                    // All trunk bots of an organization share this folder. It is created before
                    // the bot is built.
                    string trunkConfigPath = Path.Combine(
                        orgDevopsBasePath, "builtin", "mergebots", "trunk-bot", "config");

                    if (!Directory.Exists(trunkConfigPath))
                        Directory.CreateDirectory(trunkConfigPath);

                    TrunkBot.TrunkMergebot trunkMergebot = new TrunkBot.TrunkMergebot(
                        mGetPlugServicesForOrganization.GetIssueTrackerPlugServiceForOrganization(orgId),
                        mGetPlugServicesForOrganization.GetNotifierPlugServiceForOrganization(orgId),
                        mGetPlugServicesForOrganization.GetContinuousIntegrationPlugServiceForOrganization(orgId),
                        new RepositoryOperationsForMergebot(
                            orgName,
                            orgId,
                            userSEID,
                            repositoryOperationsDevOpsThrottle),
                        new GetUserProfile(orgId, orgName),
                        new ReportMerge(orgId),
                        new BuildInProgressStorage(orgDevopsBasePath, mergebotConfig.Name),
                        new TrackMergebotEvents(orgName, userSEID),
                        trunkConfiguration,
                        mergebotConfig.Name,
                        orgName);

                    // Only registration is locked. AddMergebot does not check for an existing
                    // entry with the same name, so building the same name twice registers two
                    // entries.
                    lock (mLock)
                    {
                        // Trunk bots react to branch attribute changes, code review changes and
                        // repository renames, but not to new changesets.
                        AddMergebot(
                            orgId,
                            mergebotConfig.Name,
                            trunkMergebot,
                            TriggerEvent.BranchAttributeChanged |
                            TriggerEvent.CodeReviewChanged |
                            TriggerEvent.RepositoryRenamed,
                            mInstances);
                    }
                    return trunkMergebot;
                case "halbot":
                    // Halbot is gated by an allow list from the server configuration. Without
                    // organizations, the "@NO_ORGANIZATIONS@" token is checked against that list
                    // instead of an organization name.
                    bool hasOrganizations = Organizations.GetIfConfigured() != null;

                    string allowedOrganization = !hasOrganizations
                            ? "@NO_ORGANIZATIONS@"
                            : orgName;

                    if (!HalbotOrganizationsAllowList.Contains(ServerConf.Get().GetHalbotAllowedOrganizations(), allowedOrganization))
                    {
                        string halbotName = "the 'halbot' mergebot instance";

                        string halbotWasRequestedBy = hasOrganizations
                            ? "Organization '" + orgName + "' is trying to use " + halbotName
                            : "The server is trying to use " + halbotName;

                        mLog.Fatal(halbotWasRequestedBy);
                        // A disallowed use is logged as fatal and raised with the same message as
                        // an unknown type.
                        throw new NotImplementedException("Mergebot instance not supported: " + mergebotConfig.Type);
                    }

                    var halConfiguration =
                        HalBotConfiguration.BuildFromString(
                            mergebotConfig.Configuration,
                            string.Empty,
                            string.Empty);

                    if (!TryGetSEIDFromApiKey(orgId, halConfiguration.Plastic.ApiRestToken, mergebotConfig.Type, out userSEID))
                        return null;

                    string halPath = Path.Combine(orgDevopsBasePath, "custom", "mergebots", "halbot");
                    string halStorage = Path.Combine(halPath, "config");
                    // Halbot keeps its files under "custom" rather than "builtin". Its branch and
                    // review files have fixed names that do not include the mergebot name.
                    if (!Directory.Exists(halStorage))
                        Directory.CreateDirectory(halStorage);

                    var halMergebot = new HalBot.HalMergebot(
                        mGetPlugServicesForOrganization.GetIssueTrackerPlugServiceForOrganization(orgId),
                        mGetPlugServicesForOrganization.GetNotifierPlugServiceForOrganization(orgId),
                        mGetPlugServicesForOrganization.GetContinuousIntegrationPlugServiceForOrganization(orgId),
                        new RepositoryOperationsForMergebot(
                            orgName,
                            orgId,
                            userSEID,
                            repositoryOperationsDevOpsThrottle),
                        new GetUserProfile(orgId, orgName),
                        new ReportMerge(orgId),
                        new TrackMergebotEvents(orgName, userSEID),
                        halConfiguration,
                        mergebotConfig.Name,
                        Path.Combine(halStorage, "branches.txt"),
                        Path.Combine(halStorage, "reviews.txt"),
                        halPath,
                        true);

                    lock (mLock)
                    {
                        // Halbot is not subscribed to repository renames.
                        AddMergebot(
                            orgId,
                            mergebotConfig.Name,
                            halMergebot,
                            TriggerEvent.BranchAttributeChanged |
                            TriggerEvent.CodeReviewChanged,
                            mInstances);
                    }
                    return halMergebot;
                case "conflictsbot":
                    var conflictsConfiguration = ConflictsBot.ConflictsBotConfiguration.BuildFromString(
                        mergebotConfig.Configuration, string.Empty, string.Empty);

                    if (!TryGetSEIDFromApiKey(orgId, conflictsConfiguration.PlasticBotUserToken, mergebotConfig.Type, out userSEID))
                        return null;

                    string outFolder = Path.Combine(orgDevopsBasePath, "builtin", "mergebots", "conflictsbot", "config");
                    if (!Directory.Exists(outFolder))
                        Directory.CreateDirectory(outFolder);

                    // The conflicts bot gets no continuous integration plug service. Its
                    // ready-to-merge list is kept per mergebot name, so a bot named "cb" uses
                    // "ready_to_merge.cb.txt".
                    var conflictsMergebot = new ConflictsBot.ConflictsCheckerBot(
                        mGetPlugServicesForOrganization.GetIssueTrackerPlugServiceForOrganization(orgId),
                        mGetPlugServicesForOrganization.GetNotifierPlugServiceForOrganization(orgId),
                        new RepositoryOperationsForMergebot(
                            orgName,
                            orgId,
                            userSEID,
                            repositoryOperationsDevOpsThrottle),
                        new GetUserProfile(orgId, orgName),
                        new ReportMerge(orgId),
                        new TrackMergebotEvents(orgName, userSEID),
                        conflictsConfiguration,
                        new ConflictsBot.FileStorage(Path.Combine(outFolder, string.Format(
                            "ready_to_merge.{0}.txt", mergebotConfig.Name))),
                        mergebotConfig.Name,
                        orgName);

                    lock (mLock)
                    {
                        // This is the only bot kind subscribed to new changesets, and it gets no
                        // code review events.
                        AddMergebot(
                            orgId,
                            mergebotConfig.Name,
                            conflictsMergebot,
                            TriggerEvent.NewChangesets |
                            TriggerEvent.BranchAttributeChanged |
                            TriggerEvent.RepositoryRenamed,
                            mInstances);
                    }

                    return conflictsMergebot;
            }

            throw new NotImplementedException(
                "Mergebot instance not supported:" + mergebotConfig.Type);
        }

        public List<string> GetRegisteredMergebots(uint orgId)
        {
            lock (mLock)
            {
                // An organization with no registrations yields an empty list. Names are copied, so
                // callers can iterate without the lock, and the same name may appear twice.
                if (!mInstances.TryGetValue(orgId, out var orgMergebots))
                    return new List<string>();

                return orgMergebots.Select(m => m.Name).ToList();
            }
        }

        public List<uint> GetRegisteredOrganizationIds()
        {
            lock (mLock)
            {
                // Keys are copied while locked. An organization whose bots have all been
                // unregistered keeps an empty entry and still appears here.
                return mInstances.Keys.ToList();
            }
        }

        public IMergebotService UnregisterMergebot(uint orgId, string name)
        {
            lock (mLock)
            {
                if (!mInstances.TryGetValue(orgId, out var orgMergebots))
                    return null;

                // Iterate backwards to find the most recently added mergebot with the given name
                for (int i = orgMergebots.Count - 1; i >= 0; i--)
                {
                    if (orgMergebots[i].Name != name)
                        continue;

                    // The instance is stored as INotifyMergebotTriggerActions. The cast relies on
                    // each bot registered by the builder above also being the IMergebotService it
                    // returned.
                    IMergebotService mergebot = (IMergebotService)orgMergebots[i].MergebotTriggerActions;
                    // The organization's entry stays in the dictionary even when its list becomes
                    // empty.
                    orgMergebots.RemoveAt(i);
                    return mergebot;
                }

                return null;
            }
        }

        public List<INotifyMergebotTriggerActions> GetSubscribersToNewChangeset(uint orgId)
        {
            lock (mLock)
            {
                // Each subscriber getter builds a new list under the lock, so the bots can be
                // notified afterwards without holding it.
                return GetSubscribersTo(orgId, mInstances, TriggerEvent.NewChangesets);
            }
        }

        public List<INotifyMergebotTriggerActions>
            GetSubscribersToBranchAttributeChanged(uint orgId)
        {
            lock (mLock)
            {
                return GetSubscribersTo(orgId, mInstances, TriggerEvent.BranchAttributeChanged);
            }
        }

        public List<INotifyMergebotTriggerActions>
            GetSubscribersToCodeReviewStatusChanged(uint orgId)
        {
            lock (mLock)
            {
                return GetSubscribersTo(orgId, mInstances, TriggerEvent.CodeReviewChanged);
            }
        }

        public List<INotifyMergebotTriggerActions>
            GetSubscribersToRepositoryRenamed(uint orgId)
        {
            lock (mLock)
            {
                return GetSubscribersTo(orgId, mInstances, TriggerEvent.RepositoryRenamed);
            }
        }

        static void AddMergebot(uint orgId, string name,
            INotifyMergebotTriggerActions mergebot, TriggerEvent events,
            Dictionary<uint, List<MergebotInstance>> instances)
        {
            // The per-organization list is created on the first registration and keeps insertion
            // order.
            if (!instances.TryGetValue(orgId, out var orgMergebots))
            {
                orgMergebots = new List<MergebotInstance>();
                instances.Add(orgId, orgMergebots);
            }

            orgMergebots.Add(new MergebotInstance(name, mergebot, events));
        }

        static List<INotifyMergebotTriggerActions> GetSubscribersTo(
            uint orgId,
            Dictionary<uint, List<MergebotInstance>> instances,
            TriggerEvent triggerEvent)
        {
            if (!instances.TryGetValue(orgId, out var orgMergebots))
                return new List<INotifyMergebotTriggerActions>();

            // The result keeps registration order.
            return orgMergebots
                .Where(m => IsSubscribed(m.SubscribedEvents, triggerEvent))
                .Select(m => m.MergebotTriggerActions)
                .ToList();
        }

        static bool IsSubscribed(TriggerEvent events, TriggerEvent target)
        {
            // Example: a trunk bot's mask is 2|4|8 = 14. For NewChangesets (1), 14 & 1 = 0, which
            // is not 1, so it does not match. For CodeReviewChanged (4), 14 & 4 = 4, which
            // matches.
            return (events & target) == target;
        }

        static bool TryGetSEIDFromApiKey(
            uint orgId, string apiKey, string type, out SEID seid)
        {
            // The key is looked up per organization in the store under DevopsStoragePath.Get(),
            // not under the organization's devops path.
            UserApiKey storedUserApiKey = new UserApiKeyStorage(DevopsStoragePath.Get()).Get(orgId, apiKey);

            if (storedUserApiKey == null)
            {
                mLog.ErrorFormat(
                    "The mergebot '{0}' cannot be started since its user ApiKey doesn't exist",
                    type);
                seid = null;
                return false;
            }

            SecurityManager.User securityConfigLoader = SecurityFactory.GetUser(orgId);
            try
            {
                // A session for the key's user is requested with a 36500-day span, then
                // CheckUserCanLogin confirms the user may log in. A failure in either step is
                // logged with its stack trace and returns false.
                seid = securityConfigLoader.UserInfoLoader.GetSEIDForInternalCall(storedUserApiKey.User, TimeSpan.FromDays(36500));
                securityConfigLoader.CheckUserCanLogin(seid, null);
                return true;
            }
            catch (Exception ex)
            {
                mLog.ErrorFormat(
                    "The mergebot '{0}' cannot be started since its user ApiKey '{1}' cannot login. Error:{2}{3}{4}",
                    type, storedUserApiKey.User, ex.Message, Environment.NewLine, ex.StackTrace);
                seid = null;
                return false;
            }
        }

        class MergebotInstance
        {
            /// <summary>
            /// The configuration name. Several entries may share it.
            /// </summary>
            internal readonly string Name;
            internal readonly INotifyMergebotTriggerActions MergebotTriggerActions;
            /// <summary>
            /// Bit mask of the TriggerEvent values this instance is notified for.
            /// </summary>
            internal readonly TriggerEvent SubscribedEvents;

            internal MergebotInstance(string name, INotifyMergebotTriggerActions mergebotTriggerActions, TriggerEvent subscribedEvents)
            {
                Name = name;
                MergebotTriggerActions = mergebotTriggerActions;
                SubscribedEvents = subscribedEvents;
            }
        }

        /// <summary>
        /// Bit flags with the values 1, 2, 4 and 8, so one instance can subscribe to several events
        /// at once.
        /// </summary>
        [Flags]
        enum TriggerEvent
        {
            None = 0,
            NewChangesets = 1 << 0,
            BranchAttributeChanged = 1 << 1,
            CodeReviewChanged = 1 << 2,
            RepositoryRenamed = 1 << 3
        }

        readonly IGetPlugServicesForOrganization mGetPlugServicesForOrganization;
        readonly object mLock = new object();

        /// <summary>
        /// Registry keyed by organization id, which is 0 when no organizations are configured.
        /// Guarded by mLock.
        /// </summary>
        readonly Dictionary<uint, List<MergebotInstance>> mInstances = new Dictionary<uint, List<MergebotInstance>>();


        static readonly ILog mLog = LogManager.GetLogger("Devops");
    }
}
