/*
 * Coordinates concurrent downloads through one shared set of keys, with every access locked on
 * that set. NotifyItemsToDownload claims the items no one else holds and reports the rest as
 * pending. The caller downloads what it claimed, releases it with NotifyItemsDownloaded, which
 * wakes all waiters, and then waits for its pending items with WaitForPendingDownloads. A claim
 * that is never released keeps its key in the set, so any caller waiting for that item blocks with
 * no timeout.
 */
using System.Collections.Generic;
using System.Threading;

using Codice.CM.Common;
using Codice.CM.Data;

namespace Codice.CM.PlasticCacheServer
{
    /// <summary>
    /// The data items (server, repository, object and segment) that some caller of the proxy is
    /// downloading right now. A caller registers the items it will download, is told which ones
    /// another caller already has in flight, and waits for those after releasing its own.
    /// </summary>
    internal class DownloadList
    {
        internal List<DataObjIdPlusSegment> NotifyItemsToDownload(
            string server,
            RepId repId,
            List<DataObjIdPlusSegment> items,
            out List<DataObjIdPlusSegment> pendingDownloads)
        {
            List<DataObjIdPlusSegment> result = new List<DataObjIdPlusSegment>();
            pendingDownloads = null;

            lock (mInFlight)
            {
                foreach (DataObjIdPlusSegment item in items)
                {
                    // Add returns false for a key already present, including a duplicate earlier
                    // in this same list; that second copy is reported as pending. pendingDownloads
                    // stays null when every item was claimed.
                    if (mInFlight.Add(new Key(server, repId, item)))
                    {
                        result.Add(item);
                        continue;
                    }

                    if (pendingDownloads == null)
                        pendingDownloads = new List<DataObjIdPlusSegment>();

                    pendingDownloads.Add(item);
                }
            }

            return result;
        }

        internal void NotifyItemsDownloaded(
            string server,
            RepId repId,
            List<DataObjIdPlusSegment> items)
        {
            // A null list changes nothing and wakes nobody.
            if (items == null)
                return;

            lock (mInFlight)
            {
                foreach (DataObjIdPlusSegment item in items)
                    mInFlight.Remove(new Key(server, repId, item));

                // PulseAll rather than Pulse: one release can free items that several callers wait
                // for, and each waiter rechecks its own keys.
                Monitor.PulseAll(mInFlight);
            }
        }

        internal void WaitForPendingDownloads(
            string server,
            RepId repId,
            List<DataObjIdPlusSegment> items)
        {
            lock (mInFlight)
            {
                foreach (DataObjIdPlusSegment item in items)
                {
                    Key key = new Key(server, repId, item);

                    // Monitor.Wait gives up the lock while blocked, so other callers can still
                    // release items. An item that was never claimed, or was already released,
                    // passes at once.
                    while (mInFlight.Contains(key))
                        Monitor.Wait(mInFlight);
                }
            }
        }

        /// <summary>
        /// Keys compare with the default struct equality, field by field, so two keys match only
        /// when the server, the repository and the item are equal by their own Equals.
        /// </summary>
        struct Key
        {
            internal readonly string Server;
            internal readonly RepId RepId;
            internal readonly DataObjIdPlusSegment Item;

            internal Key(string server, RepId repId, DataObjIdPlusSegment item)
            {
                Server = server;
                RepId = repId;
                Item = item;
            }
        }

        readonly HashSet<Key> mInFlight = new HashSet<Key>();
    }
}
