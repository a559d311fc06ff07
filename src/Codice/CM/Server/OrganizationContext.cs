/*
 * Runs code under a call context bound to an organization, then restores the caller's context.
 * ExecuteInOrganizationContext always installs a freshly created context. OrganizationContext
 * instead reuses or clones the current context, and builds a new one with everybody credentials
 * only when none exists. Both save the context returned by Get before switching and put it back in
 * a finally block, so a throwing action still leaves the previous context in place.
 * ExecuteActionForAllOrganizations takes its organization list from the provider registered
 * through SetOrganizationsProvider.
 */
using System.Collections.Generic;
using System.Threading;

using Codice.CM.Common;

namespace Codice.CM.Server
{
    internal static class ExecuteInOrganizationContext
    {
        internal static void Execute(string organization, System.Action action)
        {
            // The saved context may be null; it is restored in finally whether or not the action
            // throws.
            CmCallContext ctx = CmCallContext.Current.Get();

            try
            {
                CmCallContext.Current.Set(CmCallContext.Create());
                CmCallContext.Current.SetOrganization(organization);

                action.Invoke();
            }
            finally
            {
                CmCallContext.Current.Set(ctx);
            }
        }

        internal static T Execute<T>(string organization, System.Func<T> operation)
        {
            CmCallContext ctx = CmCallContext.Current.Get();

            try
            {
                CmCallContext.Current.Set(CmCallContext.Create());
                CmCallContext.Current.SetOrganization(organization);

                return operation.Invoke();
            }
            finally
            {
                CmCallContext.Current.Set(ctx);
            }
        }
    }

    public static class OrganizationContext
    {
        public static void ExecuteActionForAllOrganizations(
            OrganizationAction action,
            CancellationToken cancellationToken)
        {
            // With no provider registered, the loop runs once with the empty string as the
            // organization, so the action is still called once.
            IList<string> organizations = mOrganizationsProvider != null ?
                mOrganizationsProvider.GetOrganizations() :
                new string[] { string.Empty };

            foreach (string organization in organizations)
            {
                // Cancellation is checked only between organizations; an action that is already
                // running is not stopped here, but it receives the token.
                if (cancellationToken.IsCancellationRequested)
                    return;

                ExecuteActionForOrganization(action, organization, cancellationToken);
            }
        }

        public static void ExecuteActionForOrganization(
            OrganizationAction action,
            string organization,
            CancellationToken cancellationToken)
        {
            CmCallContext ctx = BeginOrganizationCall(organization);

            try
            {
                action(organization, cancellationToken);
            }
            finally
            {
                EndOrganizationCall(ctx);
            }
        }

        public static string GetCurrentOrganization()
        {
            // Returns the empty string when the current context has no organization, without
            // asking the context for one.
            if (!CmCallContext.Current.IsInitializedWithOrganization())
                return string.Empty;

            return CmCallContext.Current.GetOrganization();
        }

        public static void SetOrganizationsProvider(IOrganizationsProvider provider)
        {
            mOrganizationsProvider = provider;
        }

        public delegate void OrganizationAction(
            string organization,
            CancellationToken cancellationToken);

        public interface IOrganizationsProvider
        {
            IList<string> GetOrganizations();
        }

        private static CmCallContext BeginOrganizationCall(string organization)
        {
            CmCallContext ctxBackup = CmCallContext.Current.Get();

            SetOrganizationCmCallContext(organization);

            return ctxBackup;
        }

        private static void EndOrganizationCall(CmCallContext ctxBackup)
        {
            CmCallContext.Current.Set(ctxBackup);
        }

        private static void SetOrganizationCmCallContext(string organization)
        {
            // There are three cases. A context already set for the same organization is reused
            // unchanged. A context for another organization is cloned with the new one. With no
            // context at all, a new one is built with everybody credentials and the server's SEID
            // working mode.
            if (CmCallContext.Current.Get() != null)
            {
                if (CmCallContext.Current.GetOrganization() == organization)
                    return;

                CmCallContext.Current.CloneAndSetCallContext(organization);
                return;
            }

            CmCallContext.Current.SetNewCallContext(organization, new Credentials(
                SEIDConsts.EVERYBODY_SEID,
                ServerConf.Get().GetSEIDWorkingMode()));
        }

        /// <summary>
        /// Shared by all callers; null until SetOrganizationsProvider is called.
        /// </summary>
        private static IOrganizationsProvider mOrganizationsProvider;
    }
}
