/*
 * Adapts the marker operations of IMarkerHandler to an IServerMarkerHandler by adding data from
 * CmCallContext.Current to each call. Every method first computes the organization id from the
 * configured organizations and the context's organization name. It then passes its own arguments
 * in order and appends the current transaction, user and machine name. The two create methods also
 * pass the context's author just before the transaction. Nothing is cached between calls, and
 * return values and exceptions come back from the server handler unchanged.
 */
using Codice.CM.Common;
using Codice.CM.Interfaces;

namespace Codice.CM.Server.ExternalHandlerAdapters
{
    // ReSharper disable once ClassNeverInstantiated.Global
    // This class wraps the IServerMarkerHandler invocations with all the needed infos from
    // the context. We use internal, so the whole app is accesible.
    internal class MarkerHandlerServerAdapter : IMarkerHandler
    {
        /// <summary>
        /// Stores the handler that every method delegates to. It is expected to be non-null,
        /// because no method checks it before calling through it.
        /// </summary>
        internal MarkerHandlerServerAdapter(IServerMarkerHandler serverMarkerHandler)
        {
            mServerMarkerHandler = serverMarkerHandler;
        }

        /// <summary>
        /// Returns the server handler's boolean for mkInfo in repId, evaluated under the caller's
        /// organization and transaction.
        /// </summary>
        bool IMarkerHandler.CheckMarkerExists(RepId repId, MarkerInfo mkInfo)
        {
            return mServerMarkerHandler.CheckMarkerExists(
                Organizations.GetOrganizationIdFromName(
                    Organizations.GetIfConfigured(),
                    CmCallContext.Current.GetOrganization()),
                repId,
                mkInfo,
                CmCallContext.Current.GetCurrentTransaction(),
                CmCallContext.Current.GetUser(),
                CmCallContext.Current.GetMachineName());
        }

        /// <summary>
        /// Creation is where the context's author is forwarded in addition to the user. The
        /// MarkerInfo returned is the server handler's result.
        /// </summary>
        MarkerInfo IMarkerHandler.CreateMarker(RepId repId, MarkerInfo mkInfo)
        {
            return mServerMarkerHandler.CreateMarker(
                Organizations.GetOrganizationIdFromName(
                    Organizations.GetIfConfigured(),
                    CmCallContext.Current.GetOrganization()),
                repId,
                mkInfo,
                CmCallContext.Current.GetAuthor(),
                CmCallContext.Current.GetCurrentTransaction(),
                CmCallContext.Current.GetUser(),
                CmCallContext.Current.GetMachineName());
        }

        /// <summary>
        /// The only difference from the overload above is the extra utcTimeTicks argument. It is
        /// forwarded unchanged, placed between mkInfo and the author.
        /// </summary>
        MarkerInfo IMarkerHandler.CreateMarker(
            RepId repId, MarkerInfo mkInfo, ulong utcTimeTicks)
        {
            return mServerMarkerHandler.CreateMarker(
                Organizations.GetOrganizationIdFromName(
                    Organizations.GetIfConfigured(),
                    CmCallContext.Current.GetOrganization()),
                repId,
                mkInfo,
                utcTimeTicks,
                CmCallContext.Current.GetAuthor(),
                CmCallContext.Current.GetCurrentTransaction(),
                CmCallContext.Current.GetUser(),
                CmCallContext.Current.GetMachineName());
        }

        /// <summary>
        /// Delete, rename and mark-changeset identify the marker by its numeric id within repId and
        /// return nothing. Any failure reaches the caller only as an exception from the server
        /// handler.
        /// </summary>
        void IMarkerHandler.DeleteMarker(RepId repId, long markerId)
        {
            mServerMarkerHandler.DeleteMarker(
                Organizations.GetOrganizationIdFromName(
                    Organizations.GetIfConfigured(),
                    CmCallContext.Current.GetOrganization()),
                repId,
                markerId,
                CmCallContext.Current.GetCurrentTransaction(),
                CmCallContext.Current.GetUser(),
                CmCallContext.Current.GetMachineName());
        }

        void IMarkerHandler.RenameMarker(RepId repId, long markerId, string newName)
        {
            mServerMarkerHandler.RenameMarker(
                Organizations.GetOrganizationIdFromName(
                    Organizations.GetIfConfigured(),
                    CmCallContext.Current.GetOrganization()),
                repId,
                markerId,
                newName,
                CmCallContext.Current.GetCurrentTransaction(),
                CmCallContext.Current.GetUser(),
                CmCallContext.Current.GetMachineName());
        }

        /// <summary>
        /// Forwards markerId and then csetId. Both are long, so swapping them would still compile,
        /// and the order must match the server method's parameters.
        /// </summary>
        void IMarkerHandler.MarkChangeset(RepId repId, long markerId, long csetId)
        {
            mServerMarkerHandler.MarkChangeset(
                Organizations.GetOrganizationIdFromName(
                    Organizations.GetIfConfigured(),
                    CmCallContext.Current.GetOrganization()),
                repId,
                markerId,
                csetId,
                CmCallContext.Current.GetCurrentTransaction(),
                CmCallContext.Current.GetUser(),
                CmCallContext.Current.GetMachineName());
        }

        /// <summary>
        /// Looks the marker up by id. GetMarkerInfoByName below differs only in taking a name
        /// string in place of the id.
        /// </summary>
        MarkerInfo IMarkerHandler.GetMarkerInfo(RepId repId, long markerId)
        {
            return mServerMarkerHandler.GetMarkerInfo(
                Organizations.GetOrganizationIdFromName(
                    Organizations.GetIfConfigured(),
                    CmCallContext.Current.GetOrganization()),
                repId,
                markerId,
                CmCallContext.Current.GetCurrentTransaction(),
                CmCallContext.Current.GetUser(),
                CmCallContext.Current.GetMachineName());
        }

        MarkerInfo IMarkerHandler.GetMarkerInfoByName(RepId repId, string markerName)
        {
            return mServerMarkerHandler.GetMarkerInfoByName(
                Organizations.GetOrganizationIdFromName(
                    Organizations.GetIfConfigured(),
                    CmCallContext.Current.GetOrganization()),
                repId,
                markerName,
                CmCallContext.Current.GetCurrentTransaction(),
                CmCallContext.Current.GetUser(),
                CmCallContext.Current.GetMachineName());
        }

        /// <summary>
        /// Returns the server handler's array as is, covering all markers of repId.
        /// </summary>
        MarkerInfo[] IMarkerHandler.GetMarkerList(RepId repId)
        {
            return mServerMarkerHandler.GetMarkerList(
                Organizations.GetOrganizationIdFromName(
                    Organizations.GetIfConfigured(),
                    CmCallContext.Current.GetOrganization()),
                repId,
                CmCallContext.Current.GetCurrentTransaction(),
                CmCallContext.Current.GetUser(),
                CmCallContext.Current.GetMachineName());
        }

        /// <summary>
        /// Readonly and assigned once, so the adapter's behaviour depends only on this handler and
        /// the context current at each call.
        /// </summary>
        readonly IServerMarkerHandler mServerMarkerHandler;
    }
}
