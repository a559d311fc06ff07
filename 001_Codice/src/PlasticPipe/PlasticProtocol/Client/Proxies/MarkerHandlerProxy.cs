using Codice.CM.Common;
using Codice.CM.Interfaces;
using PlasticPipe.PlasticProtocol.Messages;

namespace PlasticPipe.PlasticProtocol.Client.Proxies
{
    /// <summary>
    /// MarkerHandlerProxy proxy implements the Client MarkerHandler interface.
    /// </summary>
    public class MarkerHandlerProxy : IMarkerHandler, IPlasticProtocolProxy
    {
        /// <summary>
        /// The server and transport are set once in the constructor and used by every marker call.
        /// </summary>
        private PlasticProtocol.Client.PlasticServer mServer;
        private IInvokeMethod mInvokeMethod;
        public MarkerHandlerProxy(PlasticServer server, IInvokeMethod invokeMethod)
        {
            mServer = server;
            mInvokeMethod = invokeMethod;
        }

        #region IMarkerHandler-CM implementation

        ///<Summary>
        /// Creates a marker and associates it to the specified changeset
        ///</Summary>
        MarkerInfo IMarkerHandler.CreateMarker(long repId, MarkerInfo mkInfo)
        {
            CreateMarkerMessage request = new CreateMarkerMessage();
            request.RepId = repId;
            request.MarkerInfo = mkInfo;
            // The marker returned by the server, not mkInfo, is what the caller gets back, so
            // values the server assigns come from the reply.
            MarkerInfoResponseMessage response = new MarkerInfoResponseMessage();
            
            mInvokeMethod.InvokeMethod
              (mServer, PlasticMethods.CreateMarker, request, response);
            
            return response.MarkerInfo;
        }

        ///<Summary>
        /// Creates a marker with specified name, changeset and creation date
        ///</Summary>
        MarkerInfo IMarkerHandler.CreateMarker(long repId, MarkerInfo mkInfo, ulong utcTimeTicks)
        {
            // Passing explicit UTC ticks selects a separate server method, so this request must go
            // under CreateMarkerWithUtcTimeTicks.
            CreateMarkerWithUtcTimeTicksMessage request = new CreateMarkerWithUtcTimeTicksMessage();
            request.RepId = repId;
            request.MarkerInfo = mkInfo;
            request.UtcTimeTicks = utcTimeTicks;
            MarkerInfoResponseMessage response = new MarkerInfoResponseMessage();

            mInvokeMethod.InvokeMethod
              (mServer, PlasticMethods.CreateMarkerWithUtcTimeTicks, request, response);

            return response.MarkerInfo;
        }

        ///<Summary>
        /// Deletes specified marker
        ///</Summary>                                
        void IMarkerHandler.DeleteMarker(long repId, long markerId)
        {
            DeleteMarkerMessage request = new DeleteMarkerMessage();
            request.RepId = repId;
            request.MarkerId = markerId;
            VoidMessage response = new VoidMessage();
            
            mInvokeMethod.InvokeMethod
              (mServer, PlasticMethods.DeleteMarker, request, response);
        }

        ///<Summary>
        /// Changes the name of the specified marker
        ///</Summary>
        void IMarkerHandler.RenameMarker(long repId, long markerId, string newName)
        {
            RenameMarkerMessage request = new RenameMarkerMessage();
            request.RepId = repId;
            request.MarkerId = markerId;
            request.NewName = newName;
            VoidMessage response = new VoidMessage();
            
            mInvokeMethod.InvokeMethod
              (mServer, PlasticMethods.RenameMarker, request, response);
        }

        ///<Summary>
        /// Associates the specified marker and changeset
        ///</Summary>
        void IMarkerHandler.MarkChangeset(long repId, long markerId, long csetId)
        {
            // The marker and changeset are both given by id; the server makes the association.
            MarkChangesetMessage request = new MarkChangesetMessage();
            request.RepId = repId;
            request.MarkerId = markerId;
            request.CsetId = csetId;
            VoidMessage response = new VoidMessage();
            
            mInvokeMethod.InvokeMethod
              (mServer, PlasticMethods.MarkChangeset, request, response);
        }

        ///<Summary>
        /// Returns the information for the specified marker
        ///</Summary>
        MarkerInfo IMarkerHandler.GetMarkerInfo(long repId, long markerId)
        {
            GetMarkerInfoMessage request = new GetMarkerInfoMessage();
            request.RepId = repId;
            request.MarkerId = markerId;
            MarkerInfoResponseMessage response = new MarkerInfoResponseMessage();
            
            mInvokeMethod.InvokeMethod
              (mServer, PlasticMethods.GetMarkerInfo, request, response);
            
            return response.MarkerInfo;
        }

        ///<Summary>
        /// Returns the information for the marker that matches with the specified name
        ///</Summary>
        MarkerInfo IMarkerHandler.GetMarkerInfoByName(long repId, string markerName)
        {
            // The lookup is by marker name within the repository given by repId.
            GetMarkerInfoByNameMessage request = new GetMarkerInfoByNameMessage();
            request.RepId = repId;
            request.MarkerName = markerName;
            MarkerInfoResponseMessage response = new MarkerInfoResponseMessage();
            
            mInvokeMethod.InvokeMethod
              (mServer, PlasticMethods.GetMarkerInfoByName, request, response);
            
            return response.MarkerInfo;        
        }

        ///<Summary>
        /// Returns a list with all the markers in the repository
        ///</Summary>
        MarkerInfo[] IMarkerHandler.GetMarkerList(long repId)
        {
            GetMarkerListMessage request = new GetMarkerListMessage();
            request.RepId = repId;
            // The reply type is a list message, but what comes back is an array read from its list
            // field.
            MarkerInfoListResponseMessage response = new MarkerInfoListResponseMessage();
            
            mInvokeMethod.InvokeMethod
              (mServer, PlasticMethods.GetMarkerList, request, response);
            
            return response.MarkerInfoList;
        }
        #endregion

        /// <summary>
        /// Returns the IInvokeMethod used by this handler.  
        /// </summary>
        IInvokeMethod IPlasticProtocolProxy.GetInvokeMethod()
        {
            return mInvokeMethod;
        }
    }
}
