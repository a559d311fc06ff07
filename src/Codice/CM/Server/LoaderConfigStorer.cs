/*
 * Builds a fresh LoaderConfig on each call to Load from four arrays, filled in turn: the component
 * objects to create from one assembly, the public services, the internal services and the chain
 * links between objects. Three inputs shape the arrays: the Replication and Permissions
 * capabilities from EditionManager and the multi-instance setting from ServerConf. Service and
 * chain entries refer to objects by the name constants at the end of the class, so each name they
 * use must match an object added earlier in the same call. Adding a handler therefore usually
 * means adding matching entries to several of the lists.
 */
using Codice.CM.ConfigureHelper;
using System.Collections.Generic;

namespace Codice.CM.Server
{
    /// <summary>
    /// Builds the loader configuration in code. Every public service is exposed by the trigger
    /// interceptor. That interceptor chains to the transaction interceptor. The transaction
    /// interceptor then chains to a secured handler wrapping a plain one when the Permissions
    /// capability is present, or straight to the plain handler otherwise.
    /// </summary>
    public static class LoaderConfigStorer
    {
        /// <summary>
        /// Reads edition and server state at call time and keeps no state of its own, so the result
        /// reflects the capabilities and settings as they are at the moment of the call.
        /// </summary>
        public static LoaderConfig Load()
        {
            // Each array is assigned to the config once its list is complete, and the config is
            // returned only at the end.
            LoaderConfig config = new LoaderConfig();
            // Worked count: with neither Replication nor Permissions this list ends with 15
            // objects (11 plain handlers, the trigger and info handlers, and the two
            // interceptors). With both capabilities it ends with 29, adding the replication
            // handler and 13 secured handlers.
            List<ObjectConfig> objects = new List<ObjectConfig>();
            // The Replication flag gates the replication handler in objects, services, internal
            // services and chains alike. All four must change together, or a chain names an object
            // that was never loaded.
            bool hasReplication = EditionManager.Get().CheckCapability(EnumEditionCapabilities.Replication);
            // Always true, so the trigger handler is always loaded. The trigger-handler chains
            // below reference it unconditionally.
            bool hasBackgroundProcess = true;
            // Multi-instance servers also expose ForwardHandler through the trigger interceptor.
            // This method creates no object named ForwardHandler.
            bool hasMultiInstance = ServerConf.Get().IsMultiInstanceServer();

            // The type is given as a string, so the compiler does not check it against the class
            // it names; renaming a handler class means changing its string here too.
            objects.Add(new ObjectConfig(SECURITY_HANDLER_NAME, PLASTICD_DLL, "SecurityManager.SecurityHandler"));
            // Plain handlers are added in every edition, and the secured wrappers added further
            // down chain to these same names.
            objects.Add(new ObjectConfig(REP_HANDLER_NAME, PLASTICD_DLL, "Codice.CM.Server.RepositoryHandler"));
            objects.Add(new ObjectConfig(BR_HANDLER_NAME, PLASTICD_DLL, "Codice.CM.Server.BranchHandler"));
            objects.Add(new ObjectConfig(ITEM_HANDLER_NAME, PLASTICD_DLL, "Codice.CM.Server.ItemHandler"));
            objects.Add(new ObjectConfig(MARKER_HANDLER_NAME, PLASTICD_DLL, "Codice.CM.Server.MarkerHandler"));
            objects.Add(new ObjectConfig(LINK_HANDLER_NAME, PLASTICD_DLL, "Codice.CM.Server.LinkHandler"));
            objects.Add(new ObjectConfig(ATTRIBUTE_HANDLER_NAME, PLASTICD_DLL, "Codice.CM.Server.AttributeHandler"));
            objects.Add(new ObjectConfig(REVIEW_HANDLER_NAME, PLASTICD_DLL, "Codice.CM.Server.ReviewHandler"));
            objects.Add(new ObjectConfig(LOCK_HANDLER_NAME, PLASTICD_DLL, "Codice.CM.Server.LockHandler"));
            objects.Add(new ObjectConfig(CLOUD_WORKSPACE_HANDLER_NAME, PLASTICD_DLL, "Codice.CM.Server.CloudWorkspaceHandler"));
            objects.Add(new ObjectConfig(SUBSCRIPTION_HANDLER_NAME, PLASTICD_DLL, "Codice.CM.Server.SubscriptionHandler"));

            if (hasReplication)
            {
                // Registered only with Replication. Every later reference to this name is guarded
                // by the same flag.
                objects.Add(new ObjectConfig(REPLICATION_HANDLER_NAME, PLASTICD_DLL, "Codice.CM.Server.ReplicationHandler"));
            }

            if (hasBackgroundProcess)
            {
                objects.Add(new ObjectConfig(TRIGGER_HANDLER_NAME, PLASTICD_DLL, "Codice.CM.Server.TriggerHandler"));
            }

            // The info handler is needed in both editions: the info chains and internal services
            // name either it or its secured wrapper, and that wrapper chains back to it.
            objects.Add(new ObjectConfig(INFO_HANDLER_NAME, PLASTICD_DLL, "Codice.CM.Server.InfoHandler"));

            // Permissions is queried here and twice more below. All three answers must agree, or a
            // chain will refer to a secured object that was never created.
            if (EditionManager.Get().CheckCapability(EnumEditionCapabilities.Permissions))
            {
                // There is no secured security handler. In both editions the transaction
                // interceptor reaches the security handler directly.
                objects.Add(new ObjectConfig(SECURED_REP_HANDLER_NAME, PLASTICD_DLL, "Codice.CM.Server.SecuredRepositoryHandler"));
                // Ten secured handlers mirror the ten plain handlers from repository to
                // subscription. The replication, info and trigger wrappers follow, giving 12 or 13
                // secured objects.
                objects.Add(new ObjectConfig(SECURED_BR_HANDLER_NAME, PLASTICD_DLL, "Codice.CM.Server.SecuredBranchHandler"));
                objects.Add(new ObjectConfig(SECURED_ITEM_HANDLER_NAME, PLASTICD_DLL, "Codice.CM.Server.SecuredItemHandler"));
                objects.Add(new ObjectConfig(SECURED_MARKER_HANDLER_NAME, PLASTICD_DLL, "Codice.CM.Server.SecuredMarkerHandler"));
                objects.Add(new ObjectConfig(SECURED_LINK_HANDLER_NAME, PLASTICD_DLL, "Codice.CM.Server.SecuredLinkHandler"));
                objects.Add(new ObjectConfig(SECURED_ATTRIBUTE_HANDLER_NAME, PLASTICD_DLL, "Codice.CM.Server.SecuredAttributeHandler"));
                objects.Add(new ObjectConfig(SECURED_REVIEW_HANDLER_NAME, PLASTICD_DLL, "Codice.CM.Server.SecuredReviewHandler"));
                objects.Add(new ObjectConfig(SECURED_LOCK_HANDLER_NAME, PLASTICD_DLL, "Codice.CM.Server.SecuredLockHandler"));
                objects.Add(new ObjectConfig(SECURED_CLOUD_WORKSPACE_HANDLER_NAME, PLASTICD_DLL, "Codice.CM.Server.SecuredCloudWorkspaceHandler"));
                objects.Add(new ObjectConfig(SECURED_SUBSCRIPTION_HANDLER_NAME, PLASTICD_DLL, "Codice.CM.Server.SecuredSubscriptionHandler"));

                // Uses the stored hasReplication value rather than a fresh query, so these
                // replication entries agree with the plain replication handler added earlier.
                if (hasReplication)
                {
                    objects.Add(new ObjectConfig(SECURED_REPLICATION_HANDLER_NAME, PLASTICD_DLL, "Codice.CM.Server.SecuredReplicationHandler"));
                }

                // The secured info and trigger handlers are added whenever this block runs, and
                // each gets a transaction link and a wrapper link in the Permissions branch of the
                // chains.
                objects.Add(new ObjectConfig(SECURED_INFO_HANDLER_NAME, PLASTICD_DLL, "Codice.CM.Server.SecuredInfoHandler"));
                objects.Add(new ObjectConfig(SECURED_TRIGGER_HANDLER_NAME, PLASTICD_DLL, "Codice.CM.Server.SecuredTriggerHandler"));
            }

            // These two interceptor objects are shared by every handler interface. Each one
            // receives one Chain call per interface name.
            objects.Add(new ObjectConfig(TRANSACTION_INTERCEPTOR_NAME, PLASTICD_DLL, "Codice.CM.Server.TransactionInterceptor"));
            // Both interceptors are added in every edition. Each handler interface gets a chain
            // link starting from the trigger interceptor, so neither interceptor can be made
            // conditional unless those links change as well.
            objects.Add(new ObjectConfig(TRIGGER_INTERCEPTOR_NAME, PLASTICD_DLL, "Codice.CM.Server.TriggerInterceptor"));

            // Object names become dictionary keys, so each must be unique. A duplicate makes
            // ComponentLoader throw.
            config.Objects = objects.ToArray();

            // Worked count: 13 public services at minimum, 14 with either Replication or
            // multi-instance, and 15 with both.
            List<ServiceConfig> services = new List<ServiceConfig>();
            // Every public service name maps to the trigger interceptor. An outside call therefore
            // passes triggers first, then the transaction, then any permission check.
            services.Add(new ServiceConfig(TRIGGER_INTERCEPTOR_NAME, "SecurityHandler"));
            // The second argument is the service name, written without the IServer prefix that the
            // chain interface names further down use, so the two sets of strings are distinct.
            services.Add(new ServiceConfig(TRIGGER_INTERCEPTOR_NAME, "RepositoryHandler"));
            services.Add(new ServiceConfig(TRIGGER_INTERCEPTOR_NAME, "BranchHandler"));
            services.Add(new ServiceConfig(TRIGGER_INTERCEPTOR_NAME, "ItemHandler"));
            services.Add(new ServiceConfig(TRIGGER_INTERCEPTOR_NAME, "MarkerHandler"));
            services.Add(new ServiceConfig(TRIGGER_INTERCEPTOR_NAME, "LinkHandler"));
            services.Add(new ServiceConfig(TRIGGER_INTERCEPTOR_NAME, "AttributeHandler"));
            services.Add(new ServiceConfig(TRIGGER_INTERCEPTOR_NAME, "ReviewHandler"));
            services.Add(new ServiceConfig(TRIGGER_INTERCEPTOR_NAME, "LockHandler"));
            services.Add(new ServiceConfig(TRIGGER_INTERCEPTOR_NAME, "CloudWorkspaceHandler"));
            services.Add(new ServiceConfig(TRIGGER_INTERCEPTOR_NAME, "SubscriptionHandler"));
            if (hasReplication)
            {
                // Added only with Replication, so in other editions no public service named
                // ReplicationHandler exists.
                services.Add(new ServiceConfig(TRIGGER_INTERCEPTOR_NAME, "ReplicationHandler"));
            }

            // Comes from the server configuration, not the edition, so it varies independently of
            // both capability flags.
            if (hasMultiInstance)
            {
                // No chain and no internal service mentions ForwardHandler, so in this config it
                // appears only as a public service.
                services.Add(new ServiceConfig(TRIGGER_INTERCEPTOR_NAME, "ForwardHandler"));
            }

            services.Add(new ServiceConfig(TRIGGER_INTERCEPTOR_NAME, "InfoHandler"));
            // TriggerHandler sits behind the trigger interceptor like the other handlers, so an
            // outside trigger call also passes the transaction interceptor before it reaches the
            // trigger handler.
            services.Add(new ServiceConfig(TRIGGER_INTERCEPTOR_NAME, "TriggerHandler"));
            // Service order follows the object order except for SecurityHandler, which is first
            // here and last among the internal services.
            config.Services = services.ToArray();

            // Internal services skip both interceptors. With Permissions they resolve to the
            // secured handlers, otherwise to the plain handlers.
            List<ServiceConfig> internalServices = new List<ServiceConfig>();
            // Each branch adds 12 entries, or 13 with Replication, before SecurityHandler is
            // appended, which gives 13 or 14 internal services.
            if (EditionManager.Get().CheckCapability(EnumEditionCapabilities.Permissions))
            {
                // Internal entries reuse the public service names, such as RepositoryHandler, but
                // point at handler objects instead of the trigger interceptor.
                internalServices.Add(new ServiceConfig(SECURED_REP_HANDLER_NAME, "RepositoryHandler"));
                internalServices.Add(new ServiceConfig(SECURED_BR_HANDLER_NAME, "BranchHandler"));
                internalServices.Add(new ServiceConfig(SECURED_ITEM_HANDLER_NAME, "ItemHandler"));
                internalServices.Add(new ServiceConfig(SECURED_MARKER_HANDLER_NAME, "MarkerHandler"));
                internalServices.Add(new ServiceConfig(SECURED_LINK_HANDLER_NAME, "LinkHandler"));
                internalServices.Add(new ServiceConfig(SECURED_ATTRIBUTE_HANDLER_NAME, "AttributeHandler"));
                internalServices.Add(new ServiceConfig(SECURED_REVIEW_HANDLER_NAME, "ReviewHandler"));
                internalServices.Add(new ServiceConfig(SECURED_LOCK_HANDLER_NAME, "LockHandler"));
                internalServices.Add(new ServiceConfig(SECURED_CLOUD_WORKSPACE_HANDLER_NAME, "CloudWorkspaceHandler"));
                internalServices.Add(new ServiceConfig(SECURED_SUBSCRIPTION_HANDLER_NAME, "SubscriptionHandler"));

                if (hasReplication)
                {
                    internalServices.Add(new ServiceConfig(SECURED_REPLICATION_HANDLER_NAME, "ReplicationHandler"));
                }

                internalServices.Add(new ServiceConfig(SECURED_INFO_HANDLER_NAME, "InfoHandler"));
                internalServices.Add(new ServiceConfig(SECURED_TRIGGER_HANDLER_NAME, "TriggerHandler"));
            }
            else
            {
                // Plain handler names: the same objects that the secured wrappers forward to in
                // the other edition.
                internalServices.Add(new ServiceConfig(REP_HANDLER_NAME, "RepositoryHandler"));
                internalServices.Add(new ServiceConfig(BR_HANDLER_NAME, "BranchHandler"));
                internalServices.Add(new ServiceConfig(ITEM_HANDLER_NAME, "ItemHandler"));
                internalServices.Add(new ServiceConfig(MARKER_HANDLER_NAME, "MarkerHandler"));
                internalServices.Add(new ServiceConfig(LINK_HANDLER_NAME, "LinkHandler"));
                internalServices.Add(new ServiceConfig(ATTRIBUTE_HANDLER_NAME, "AttributeHandler"));
                internalServices.Add(new ServiceConfig(REVIEW_HANDLER_NAME, "ReviewHandler"));
                internalServices.Add(new ServiceConfig(LOCK_HANDLER_NAME, "LockHandler"));
                internalServices.Add(new ServiceConfig(CLOUD_WORKSPACE_HANDLER_NAME, "CloudWorkspaceHandler"));
                internalServices.Add(new ServiceConfig(SUBSCRIPTION_HANDLER_NAME, "SubscriptionHandler"));

                if (hasReplication)
                {
                    internalServices.Add(new ServiceConfig(REPLICATION_HANDLER_NAME, "ReplicationHandler"));
                }

                internalServices.Add(new ServiceConfig(INFO_HANDLER_NAME, "InfoHandler"));
                internalServices.Add(new ServiceConfig(TRIGGER_HANDLER_NAME, "TriggerHandler"));
            }
            // SecurityHandler is always served by the plain security handler, in both editions.
            internalServices.Add(new ServiceConfig(SECURITY_HANDLER_NAME, "SecurityHandler"));
            config.InternalServices = internalServices.ToArray();

            // Worked count with Permissions and Replication: 14 trigger-to-transaction links, 14
            // links out of the transaction interceptor and 13 secured-to-plain links, 41 in all.
            // Without Permissions the list holds 14 plus 14, which is 28 with Replication and 26
            // without.
            List<ChainConfig> chains = new List<ChainConfig>();
            // Chains run trigger interceptor to transaction interceptor, then transaction
            // interceptor to the first handler, then secured handler to plain handler.
            // ComponentLoader applies them in list order. Interface names are passed to
            // IChain.Chain as plain strings, so they must match what each implementation expects.
            chains.Add(new ChainConfig(TRIGGER_INTERCEPTOR_NAME, TRANSACTION_INTERCEPTOR_NAME, "IServerRepositoryHandler"));
            // Every handler interface gets exactly one link from the trigger interceptor whatever
            // the edition; only the target of the next link varies.
            chains.Add(new ChainConfig(TRIGGER_INTERCEPTOR_NAME, TRANSACTION_INTERCEPTOR_NAME, "IServerBranchHandler"));
            chains.Add(new ChainConfig(TRIGGER_INTERCEPTOR_NAME, TRANSACTION_INTERCEPTOR_NAME, "IServerItemHandler"));
            chains.Add(new ChainConfig(TRIGGER_INTERCEPTOR_NAME, TRANSACTION_INTERCEPTOR_NAME, "IServerMarkerHandler"));
            chains.Add(new ChainConfig(TRIGGER_INTERCEPTOR_NAME, TRANSACTION_INTERCEPTOR_NAME, "IServerLinkHandler"));
            chains.Add(new ChainConfig(TRIGGER_INTERCEPTOR_NAME, TRANSACTION_INTERCEPTOR_NAME, "IServerAttributeHandler"));
            chains.Add(new ChainConfig(TRIGGER_INTERCEPTOR_NAME, TRANSACTION_INTERCEPTOR_NAME, "IServerReviewHandler"));
            chains.Add(new ChainConfig(TRIGGER_INTERCEPTOR_NAME, TRANSACTION_INTERCEPTOR_NAME, "IServerLockHandler"));
            chains.Add(new ChainConfig(TRIGGER_INTERCEPTOR_NAME, TRANSACTION_INTERCEPTOR_NAME, "IServerCloudWorkspaceHandler"));
            chains.Add(new ChainConfig(TRIGGER_INTERCEPTOR_NAME, TRANSACTION_INTERCEPTOR_NAME, "IServerSubscriptionHandler"));
            if (hasReplication)
            {
                chains.Add(new ChainConfig(TRIGGER_INTERCEPTOR_NAME, TRANSACTION_INTERCEPTOR_NAME, "IServerReplicationHandler"));
            }

            // This chain exists in both editions, even though the security handler never gets a
            // secured wrapper.
            chains.Add(new ChainConfig(TRIGGER_INTERCEPTOR_NAME, TRANSACTION_INTERCEPTOR_NAME, "IServerSecurityHandler"));
            chains.Add(new ChainConfig(TRIGGER_INTERCEPTOR_NAME, TRANSACTION_INTERCEPTOR_NAME, "IServerInfoHandler"));
            chains.Add(new ChainConfig(TRIGGER_INTERCEPTOR_NAME, TRANSACTION_INTERCEPTOR_NAME, "IServerTriggerHandler"));

            // Each interface in this branch gets two links, transaction interceptor to secured
            // handler and then secured to plain. IServerSecurityHandler is the exception and gets
            // only the first.
            if (EditionManager.Get().CheckCapability(EnumEditionCapabilities.Permissions))
            {
                // With Permissions, the transaction interceptor targets the secured handlers,
                // which in turn wrap the plain handlers further down.
                chains.Add(new ChainConfig(TRANSACTION_INTERCEPTOR_NAME, SECURED_REP_HANDLER_NAME, "IServerRepositoryHandler"));
                chains.Add(new ChainConfig(TRANSACTION_INTERCEPTOR_NAME, SECURED_BR_HANDLER_NAME, "IServerBranchHandler"));
                chains.Add(new ChainConfig(TRANSACTION_INTERCEPTOR_NAME, SECURED_ITEM_HANDLER_NAME, "IServerItemHandler"));
                chains.Add(new ChainConfig(TRANSACTION_INTERCEPTOR_NAME, SECURED_MARKER_HANDLER_NAME, "IServerMarkerHandler"));
                chains.Add(new ChainConfig(TRANSACTION_INTERCEPTOR_NAME, SECURED_LINK_HANDLER_NAME, "IServerLinkHandler"));
                chains.Add(new ChainConfig(TRANSACTION_INTERCEPTOR_NAME, SECURED_ATTRIBUTE_HANDLER_NAME, "IServerAttributeHandler"));
                chains.Add(new ChainConfig(TRANSACTION_INTERCEPTOR_NAME, SECURED_REVIEW_HANDLER_NAME, "IServerReviewHandler"));
                chains.Add(new ChainConfig(TRANSACTION_INTERCEPTOR_NAME, SECURED_LOCK_HANDLER_NAME, "IServerLockHandler"));
                chains.Add(new ChainConfig(TRANSACTION_INTERCEPTOR_NAME, SECURED_CLOUD_WORKSPACE_HANDLER_NAME, "IServerCloudWorkspaceHandler"));
                chains.Add(new ChainConfig(TRANSACTION_INTERCEPTOR_NAME, SECURED_SUBSCRIPTION_HANDLER_NAME, "IServerSubscriptionHandler"));
                if (hasReplication)
                {
                    chains.Add(new ChainConfig(TRANSACTION_INTERCEPTOR_NAME, SECURED_REPLICATION_HANDLER_NAME, "IServerReplicationHandler"));
                }

                // This is the only link in the block whose target is a plain handler, so
                // IServerSecurityHandler passes through the same two links in both editions.
                chains.Add(new ChainConfig(TRANSACTION_INTERCEPTOR_NAME, SECURITY_HANDLER_NAME, "IServerSecurityHandler"));
                chains.Add(new ChainConfig(TRANSACTION_INTERCEPTOR_NAME, SECURED_INFO_HANDLER_NAME, "IServerInfoHandler"));
                chains.Add(new ChainConfig(TRANSACTION_INTERCEPTOR_NAME, SECURED_TRIGGER_HANDLER_NAME, "IServerTriggerHandler"));

                // Each secured handler forwards to the plain handler for the same interface.
                chains.Add(new ChainConfig(SECURED_REP_HANDLER_NAME, REP_HANDLER_NAME, "IServerRepositoryHandler"));
                chains.Add(new ChainConfig(SECURED_BR_HANDLER_NAME, BR_HANDLER_NAME, "IServerBranchHandler"));
                chains.Add(new ChainConfig(SECURED_ITEM_HANDLER_NAME, ITEM_HANDLER_NAME, "IServerItemHandler"));
                chains.Add(new ChainConfig(SECURED_MARKER_HANDLER_NAME, MARKER_HANDLER_NAME, "IServerMarkerHandler"));
                chains.Add(new ChainConfig(SECURED_LINK_HANDLER_NAME, LINK_HANDLER_NAME, "IServerLinkHandler"));
                chains.Add(new ChainConfig(SECURED_ATTRIBUTE_HANDLER_NAME, ATTRIBUTE_HANDLER_NAME, "IServerAttributeHandler"));
                chains.Add(new ChainConfig(SECURED_REVIEW_HANDLER_NAME, REVIEW_HANDLER_NAME, "IServerReviewHandler"));
                chains.Add(new ChainConfig(SECURED_LOCK_HANDLER_NAME, LOCK_HANDLER_NAME, "IServerLockHandler"));
                chains.Add(new ChainConfig(SECURED_CLOUD_WORKSPACE_HANDLER_NAME, CLOUD_WORKSPACE_HANDLER_NAME, "IServerCloudWorkspaceHandler"));
                chains.Add(new ChainConfig(SECURED_SUBSCRIPTION_HANDLER_NAME, SUBSCRIPTION_HANDLER_NAME, "IServerSubscriptionHandler"));
                if (hasReplication)
                {
                    // Matches the secured replication object, which is added under the same two
                    // conditions, Permissions and Replication.
                    chains.Add(new ChainConfig(SECURED_REPLICATION_HANDLER_NAME, REPLICATION_HANDLER_NAME, "IServerReplicationHandler"));
                }

                chains.Add(new ChainConfig(SECURED_INFO_HANDLER_NAME, INFO_HANDLER_NAME, "IServerInfoHandler"));
                // Completes the trigger path: an outside trigger call goes from the trigger
                // interceptor to the transaction interceptor, then to the secured trigger handler,
                // then to the plain trigger handler.
                chains.Add(new ChainConfig(SECURED_TRIGGER_HANDLER_NAME, TRIGGER_HANDLER_NAME, "IServerTriggerHandler"));
            }
            else
            {
                // Without Permissions no secured objects exist, so the transaction interceptor
                // targets the plain handlers directly.
                chains.Add(new ChainConfig(TRANSACTION_INTERCEPTOR_NAME, REP_HANDLER_NAME, "IServerRepositoryHandler"));
                // Same interface order as the Permissions branch, with plain names in place of
                // secured ones; a new handler must be added to both branches to be chained in
                // either edition.
                chains.Add(new ChainConfig(TRANSACTION_INTERCEPTOR_NAME, BR_HANDLER_NAME, "IServerBranchHandler"));
                chains.Add(new ChainConfig(TRANSACTION_INTERCEPTOR_NAME, ITEM_HANDLER_NAME, "IServerItemHandler"));
                chains.Add(new ChainConfig(TRANSACTION_INTERCEPTOR_NAME, MARKER_HANDLER_NAME, "IServerMarkerHandler"));
                chains.Add(new ChainConfig(TRANSACTION_INTERCEPTOR_NAME, LINK_HANDLER_NAME, "IServerLinkHandler"));
                chains.Add(new ChainConfig(TRANSACTION_INTERCEPTOR_NAME, ATTRIBUTE_HANDLER_NAME, "IServerAttributeHandler"));
                chains.Add(new ChainConfig(TRANSACTION_INTERCEPTOR_NAME, REVIEW_HANDLER_NAME, "IServerReviewHandler"));
                chains.Add(new ChainConfig(TRANSACTION_INTERCEPTOR_NAME, LOCK_HANDLER_NAME, "IServerLockHandler"));
                chains.Add(new ChainConfig(TRANSACTION_INTERCEPTOR_NAME, CLOUD_WORKSPACE_HANDLER_NAME, "IServerCloudWorkspaceHandler"));
                chains.Add(new ChainConfig(TRANSACTION_INTERCEPTOR_NAME, SUBSCRIPTION_HANDLER_NAME, "IServerSubscriptionHandler"));
                if (hasReplication)
                {
                    chains.Add(new ChainConfig(TRANSACTION_INTERCEPTOR_NAME, REPLICATION_HANDLER_NAME, "IServerReplicationHandler"));
                }

                // This link is identical to its counterpart in the Permissions branch.
                chains.Add(new ChainConfig(TRANSACTION_INTERCEPTOR_NAME, SECURITY_HANDLER_NAME, "IServerSecurityHandler"));
                chains.Add(new ChainConfig(TRANSACTION_INTERCEPTOR_NAME, INFO_HANDLER_NAME, "IServerInfoHandler"));
                chains.Add(new ChainConfig(TRANSACTION_INTERCEPTOR_NAME, TRIGGER_HANDLER_NAME, "IServerTriggerHandler"));
            }

            // Chains are assigned last, so the config carries objects, services, internal services
            // and chains together when it is returned.
            config.Chains = chains.ToArray();

            // ToArray copies each list, so the returned config holds its own arrays and no
            // reference to the lists built here.
            return config;
        }

        /// <summary>
        /// Every component class is loaded from this single assembly.
        /// </summary>
        private const string PLASTICD_DLL = "plasticd.dll";
        /// <summary>
        /// Names are case-sensitive dictionary keys. The mixed casing of the review and lock names
        /// works because every reference goes through these constants.
        /// </summary>
        private const string REP_HANDLER_NAME = "repHandler";
        /// <summary>
        /// Each secured name below is one of these plain names with an s prefix, letter case aside.
        /// </summary>
        private const string BR_HANDLER_NAME = "brHandler";
        private const string ITEM_HANDLER_NAME = "itemHandler";
        private const string MARKER_HANDLER_NAME = "markerHandler";
        private const string LINK_HANDLER_NAME = "linkHandler";
        private const string ATTRIBUTE_HANDLER_NAME = "attributeHandler";
        /// <summary>
        /// The object name is shortened to repl, while its public and internal service is named
        /// ReplicationHandler; these constants supply object names only, never service names.
        /// </summary>
        private const string REPLICATION_HANDLER_NAME = "replHandler";
        /// <summary>
        /// No secured counterpart exists for this name, so it is the chain target for the security
        /// interface in both editions.
        /// </summary>
        private const string SECURITY_HANDLER_NAME = "securityHandler";
        private const string INFO_HANDLER_NAME = "infoHandler";
        private const string TRIGGER_HANDLER_NAME = "triggerHandler";
        private const string REVIEW_HANDLER_NAME = "reviewhandler";
        private const string LOCK_HANDLER_NAME = "lockhandler";
        private const string CLOUD_WORKSPACE_HANDLER_NAME = "cloudWorkspaceHandler";
        private const string SUBSCRIPTION_HANDLER_NAME = "subscriptionHandler";
        /// <summary>
        /// Secured names are used only when Permissions is present; in other editions no object,
        /// service or chain refers to them.
        /// </summary>
        private const string SECURED_REP_HANDLER_NAME = "srepHandler";
        private const string SECURED_BR_HANDLER_NAME = "sbrHandler";
        private const string SECURED_ITEM_HANDLER_NAME = "sitemHandler";
        private const string SECURED_MARKER_HANDLER_NAME = "smarkerHandler";
        private const string SECURED_LINK_HANDLER_NAME = "slinkHandler";
        private const string SECURED_ATTRIBUTE_HANDLER_NAME = "sattributeHandler";
        private const string SECURED_REPLICATION_HANDLER_NAME = "sreplHandler";
        private const string SECURED_INFO_HANDLER_NAME = "sinfoHandler";
        private const string SECURED_TRIGGER_HANDLER_NAME = "striggerHandler";
        private const string SECURED_REVIEW_HANDLER_NAME = "sreviewHandler";
        private const string SECURED_LOCK_HANDLER_NAME = "slockHandler";
        private const string SECURED_CLOUD_WORKSPACE_HANDLER_NAME = "scloudWorkspaceHandler";
        private const string SECURED_SUBSCRIPTION_HANDLER_NAME = "ssubscriptionHandler";
        /// <summary>
        /// Both interceptor names appear in every edition as object names and chain endpoints, and
        /// the trigger interceptor is also the object behind every public service.
        /// </summary>
        private const string TRANSACTION_INTERCEPTOR_NAME = "transactionInterceptor";
        private const string TRIGGER_INTERCEPTOR_NAME = "triggerInterceptor";
    }
}
