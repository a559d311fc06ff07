/*
 * Fills the logging thread-context properties UserId, Organization, ClientMachine, RepId and
 * TransactionID so that log lines written by the current thread carry the request's identity. Init
 * copies values from the current CmCallContext. InitRepId and InitTransaction set single
 * properties. Clean blanks all five before the thread is reused.
 */
using Codice.CM.Common;

namespace Codice.CM.Server
{
    public static class Log4NetThreadContext
    {
        public static void Init()
        {
            CmCallContext nfo = CmCallContext.Current.Get();

            // With no call context, the identity properties are blanked and the transaction is
            // logged as the implicit one, so stale values from a previous request are not carried
            // over.
            if (nfo == null)
            {
                Codice.LogWrapper.LogManager.SetThreadContextProperty("UserId", string.Empty);
                Codice.LogWrapper.LogManager.SetThreadContextProperty("Organization", string.Empty);
                Codice.LogWrapper.LogManager.SetThreadContextProperty("ClientMachine", string.Empty);
                InitTransaction(Constants.IMPLICIT_TRANSACTION);
                return;
            }

            // Used when the call context has no user, so the property is never left unset.
            string userDisplay = "UNKNOWN";

            SEID seid = CmCallContext.Current.GetUser();
            if (seid != null)
                userDisplay = seid.Data;

            Codice.LogWrapper.LogManager.SetThreadContextProperty("UserId", userDisplay);
            Codice.LogWrapper.LogManager.SetThreadContextProperty("Organization", CmCallContext.Current.GetOrganization());

            Codice.LogWrapper.LogManager.SetThreadContextProperty("ClientMachine",
                CmCallContext.Current.GetMachineName());

            InitTransaction(CmCallContext.Current.GetCurrentTransaction());
        }

        public static void InitRepId(RepId repId)
        {
            // The invalid repository id is logged as an empty value rather than as its text form.
            if (repId.Equals(RepId.Invalid))
            {
                Codice.LogWrapper.LogManager.SetThreadContextProperty(
                    "RepId", string.Empty);
                return;
            }

            Codice.LogWrapper.LogManager.SetThreadContextProperty(
                "RepId", repId.ToString());
        }

        public static void InitTransaction(System.Guid trId)
        {
            Codice.LogWrapper.LogManager.SetThreadContextProperty(
                "TransactionID", trId.ToString());
        }

        /// <summary>
        /// Unlike Init, this also clears RepId, which Init never touches.
        /// </summary>
        public static void Clean()
        {
            Codice.LogWrapper.LogManager.SetThreadContextProperty("UserId", string.Empty);
            Codice.LogWrapper.LogManager.SetThreadContextProperty("Organization", string.Empty);
            Codice.LogWrapper.LogManager.SetThreadContextProperty("RepId", string.Empty);
            Codice.LogWrapper.LogManager.SetThreadContextProperty("ClientMachine", string.Empty);
            Codice.LogWrapper.LogManager.SetThreadContextProperty("TransactionID", string.Empty);
        }
    }
}
