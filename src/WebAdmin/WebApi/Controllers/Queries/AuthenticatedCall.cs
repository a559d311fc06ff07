/*
 * Runs a delegate under a temporary server call context built from a caller identity and an
 * optional organization, then puts the previous context back. Every public overload funnels into
 * RunCall. Actions are wrapped as functions that return true, and the overloads without an
 * organization pass an empty string. The transaction id is either fresh, supplied by the caller,
 * or Guid.Empty, which means no explicit transaction. RunCall registers the method call on the
 * thread, stamps the caller onto it and installs the context. It opens the transaction if there is
 * one, commits or rolls it back around the delegate, and undoes its setup in finally whatever the
 * outcome.
 */
using System;

using Codice.CM.Common;
using Codice.CM.Server;

using PlasticPipe.Server;

namespace WebAdmin.WebApi.Controllers.Queries
{
    internal static class AuthenticatedCall
    {
        /// <summary>
        /// No organization and no explicit transaction.
        /// </summary>
        internal static T Run<T>(SEID seid, PlasticMethodCall methodCall, Func<T> call)
        {
            return Run(seid, methodCall, call, false);
        }

        /// <summary>
        /// When needsTransaction is true, RunForOrganization generates a fresh transaction id, so
        /// the delegate runs inside a transaction that is committed or rolled back.
        /// </summary>
        internal static T Run<T>(SEID seid, PlasticMethodCall methodCall, Func<T> call, bool needsTransaction)
        {
            return RunForOrganization(string.Empty, seid, methodCall, call, needsTransaction);
        }

        /// <summary>
        /// The action is adapted to a Func&lt;bool&gt;; the returned true is discarded.
        /// </summary>
        internal static void Run(SEID seid, PlasticMethodCall methodCall, Action call)
        {
            RunForOrganization(string.Empty, seid, methodCall, () =>
            {
                call();
                return true;
            }, false);
        }

        internal static void RunForOrganization(string organization, SEID seid, PlasticMethodCall methodCall, Action call, bool needsTransaction = false, bool doWriteLog = true)
        {
            RunForOrganization(organization, seid, methodCall, () =>
            {
                call();
                return true;
            }, needsTransaction, doWriteLog);
        }

        internal static T RunForOrganization<T>(string organization, SEID seid, PlasticMethodCall methodCall, Func<T> call, bool needsTransaction = false, bool doWriteLog = true)
        {
            // For example, needsTransaction true passes Guid.NewGuid() and RunCall commits or
            // rolls back; false passes Guid.Empty and no explicit transaction is opened.
            return RunCall(organization, seid, seid, methodCall, call, needsTransaction ? Guid.NewGuid() : Guid.Empty, doWriteLog);
        }

        /// <summary>
        /// The user SEID supplies the credentials, while the author becomes the context's author
        /// and is stamped onto methodCall. There is never a transaction, and the log caller info is
        /// always set.
        /// </summary>
        internal static T RunForOrganizationOnBehalfOf<T>(string organization, SEID user, SEID author, PlasticMethodCall methodCall, Func<T> call)
        {
            return RunCall(organization, user, author, methodCall, call, Guid.Empty);
        }

        /// <summary>
        /// The caller picks the id; passing Guid.Empty turns the transaction off.
        /// </summary>
        internal static T RunForOrganizationWithExplicitTransactionId<T>(string organization, SEID seid, PlasticMethodCall methodCall, Func<T> call, Guid trId)
        {
            return RunCall(organization, seid, seid, methodCall, call, trId);
        }

        private static T RunCall<T>(string organization, SEID user, SEID author, PlasticMethodCall methodCall, Func<T> call, Guid trId, bool doWriteLog = true)
        {
            // Captured before anything changes so finally can restore it, letting a nested call
            // hand back the enclosing call's context.
            CmCallContext prevCmCallContext = CmCallContext.Current.Get();
            TransactionManager transactionManager = TransactionManager.Get();

            try
            {
                CallLog.RegisterMethodCallOnCurrentThread(methodCall);

                SetCallerInfoIntoMethodCall(organization, author, methodCall);

                CmCallContext.Current.SetNewCallContext(
                    organization, BuildCredentials(user), author);

                // The transaction is created only after the new context is installed, so it
                // belongs to this caller.
                if (trId != Guid.Empty)
                    transactionManager.Explicit.CreateInternalWithTrId(trId);

                // Without doWriteLog the log context of the enclosing call is left as it is.
                if (doWriteLog)
                    PlasticPipe.LogInit.SetCallerInfo(
                        organization, trId, user, Codice.CM.Common.CmEnvironment.MachineName);

                // The result is returned only once the commit has succeeded; a failing commit
                // lands in the catch and is rolled back.
                T result = call();

                if (trId != Guid.Empty)
                    transactionManager.Explicit.Commit(trId);

                return result;
            }
            catch
            {
                // Any exception, including one from the delegate or the commit, rolls back; a bare
                // throw keeps the original stack trace.
                if (trId != Guid.Empty)
                    transactionManager.Explicit.Rollback(trId);

                throw;
            }
            finally
            {
                CallLog.UnregisterMethodCallFromCurrentThread();

                if (doWriteLog)
                    PlasticPipe.LogInit.CleanCallerInfo();

                // Restored last, after the thread registration and log info are cleared.
                CmCallContext.Current.Set(prevCmCallContext);
            }
        }

        /// <summary>
        /// The SEID working mode is read from the server configuration on every call.
        /// </summary>
        private static Credentials BuildCredentials(SEID seid)
        {
            return new Credentials(seid, ServerConf.Get().GetSEIDWorkingMode());
        }

        /// <summary>
        /// A null methodCall is skipped entirely. An empty organization records only the user. An
        /// organization that has no configured provider, or that the provider cannot resolve, is
        /// recorded with id 0.
        /// </summary>
        private static void SetCallerInfoIntoMethodCall(string organization, SEID user, PlasticMethodCall methodCall)
        {
            if (methodCall == null)
                return;

            methodCall.SetCurrentUserFromSeid(user);

            if (string.IsNullOrEmpty(organization))
                return;

            IGetOrganizationId orgIdProvider = Organizations.GetIfConfigured();

            if (orgIdProvider == null ||
                !orgIdProvider.TryGetOrganizationId(organization, out uint organizationId))
            {
                methodCall.SetOrganization(organization, 0);
                return;
            }

            methodCall.SetOrganization(organization, organizationId);
        }
    }
}
