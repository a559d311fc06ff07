/*
 * Turns a list of colliding locks into a CmException keyed ITEMS_ALREADY_LOCKED whose argument is
 * a multi-line text with one line per lock. Build delegates to GetLocksString, which resolves each
 * owner SEID to a name through the supplied INameFromSeid. Results are cached for the length of
 * one call, so an owner holding many locks is resolved once. A resolution failure is logged and
 * the raw SEID text is shown instead of a name.
 */
using System;
using System.Collections.Generic;
using System.Text;

using Codice.CM.Common;

using Codice.LogWrapper;

namespace Codice.CM.Server {
    public static class ItemsAlreadyLockedErrorBuilder {
        public static CmException Build(List<CollidingLock> collidingLocks, INameFromSeid nameFromSeid) {
            return new CmException(
                "ITEMS_ALREADY_LOCKED",
                    GetLocksString(collidingLocks, nameFromSeid));
        }

        internal static string GetLocksString(
            List<CollidingLock> collidingLocks, INameFromSeid nameFromSeid) {
            StringBuilder locksString = new StringBuilder();
            // Starts the text with a line break, so the first lock sits on its own line.
            locksString.AppendLine();

            Dictionary<string, string> resolvedSeids = new Dictionary<string, string>();
            foreach (CollidingLock collidingLock in collidingLocks) {
                // Example line: "/src/a.c (wk:wk1 owner:user1)".
                string userInfo = string.Format(
                            "{0} (wk:{1} owner:{2})",
                            collidingLock.CmPath,
                            collidingLock.WorkspaceName,
                            GetNameFromSeid(collidingLock.SEID, resolvedSeids, nameFromSeid));

                locksString.AppendLine(userInfo);
            }

            return locksString.ToString();
        }

        static string GetNameFromSeid(
            string seidData, Dictionary<string, string> resolvedSeids, INameFromSeid nameFromSeid) {
            string name;
            if (!resolvedSeids.TryGetValue(seidData, out name)) {
                name = ResolveSeid(seidData, nameFromSeid);
                resolvedSeids[seidData] = name;
            }

            return name;
        }

        static string ResolveSeid(string seidData, INameFromSeid nameFromSeid) {
            SEID strippedSeid = new SEID(seidData, false);

            try {
                return nameFromSeid.GetNameFromSeid(new SEID(seidData, false));
            }
            catch (Exception e) {
                // Failures never propagate: only the message is logged at error level and the
                // stack trace at debug level.
                mLog.ErrorFormat("Seid '{0}' cannot be resolved. Error: {1}", seidData, e.Message);
                mLog.DebugFormat(e.StackTrace);
                return seidData;
            }
        }

        static readonly ILog mLog = LogManager.GetLogger("Lock");
    }
}
