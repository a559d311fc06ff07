/*
 * Maps changeset numbers to object ids. Only changesets registered before a lookup can be
 * translated. Registering the same changeset number twice keeps the last object id, and unknown
 * numbers are logged and give -1.
 */
using Codice.LogWrapper;

namespace Codice.CM.Server.Replication.Clone
{
    /*
    * This class is used to translate a changeset id to the metaid
    */
    internal class ChangesetTranslator
    {
        internal void RegisterChangeset(Codice.CM.Common.ChangesetInfo cset)
        {
            // Indexer assignment overwrites any earlier object id for this changeset number
            // instead of throwing.
            mCsetIdObjectIdCache[cset.ChangesetId] = cset.Id;
        }

        internal long TranslateChangesetIdToObjectId(long csetId)
        {
            long objectId;

            if (mCsetIdObjectIdCache.TryGetValue(csetId, out objectId))
            {
                return objectId;
            }

            mLog.ErrorFormat("The changeset id {0} wasn't found",
                csetId);

            return -1;
        }

        /// <summary>
        /// Keyed by changeset number, with the changeset's object id as the value.
        /// </summary>
        readonly System.Collections.Generic.Dictionary<long, long> mCsetIdObjectIdCache =
                new System.Collections.Generic.Dictionary<long, long>();

        static readonly ILog mLog = LogManager.GetLogger("Replication");
    }
}
