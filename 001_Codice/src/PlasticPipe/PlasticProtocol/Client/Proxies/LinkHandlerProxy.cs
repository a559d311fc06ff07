using Codice.CM.Common;
using Codice.CM.Interfaces;

using PlasticPipe.PlasticProtocol.Messages;

namespace PlasticPipe.PlasticProtocol.Client.Proxies
{
    /// <summary>
    /// LinkHandlerProxy proxy implements the Client LinkHandler interface.
    /// </summary>
    public class LinkHandlerProxy : ILinkHandler, IPlasticProtocolProxy
    {
        /// <summary>
        /// The server and transport are kept for the life of the proxy; every call sends its
        /// request through this same pair.
        /// </summary>
        private PlasticProtocol.Client.PlasticServer mServer;
        private IInvokeMethod mInvokeMethod;
        public LinkHandlerProxy(PlasticServer server, IInvokeMethod invokeMethod)
        {
            mServer = server;
            mInvokeMethod = invokeMethod;
        }

        #region ILinkHandler implementation

        ///<Summary>
        /// Creates a new link between the specified source and destination ids
        ///</Summary>
        LinkInfo ILinkHandler.CreateLink(long repId, LinkInfo info)
        {
            CreateLinkMessage request = new CreateLinkMessage();
            request.RepId = repId;
            request.LinkInfo = info;
            LinkInfoResponseMessage response = new LinkInfoResponseMessage();

            // The call blocks until the reply has been read into the response object, so the value
            // returned below is filled only after this returns.
            mInvokeMethod.InvokeMethod
              (mServer, PlasticMethods.CreateLink, request, response);

            // This is the link as the server returns it, not the info passed in, so fields the
            // server assigns on creation come from here.
            return response.LinkInfo;
        }

        ///<Summary>
        /// Delete a link by its id
        ///</Summary>
        void ILinkHandler.DeleteLink(long repId, long linkId)
        {
            DeleteLinkMessage request = new DeleteLinkMessage();
            request.RepId = repId;
            request.LinkId = linkId;
            VoidMessage response = new VoidMessage();

            // Nothing is returned; the empty reply only confirms that the server has handled the
            // request.
            mInvokeMethod.InvokeMethod
              (mServer, PlasticMethods.DeleteLink, request, response);
        }

        ///<Summary>
        /// Returns true if there is a link of the specified type from one of the initial objects to the final object that only exist in
        /// the destination interval.
        ///</Summary>
        bool ILinkHandler.ExistsIntervalTo(long repId, string lnkName, long initObj, long finalObj, long dstObj)
        {
            // The three object ids go in separate fields, so keeping initial, final and
            // destination in the right order matters: swapping two of them asks a different
            // question.
            ExistsIntervalToMessage request = new ExistsIntervalToMessage();
            request.RepId = repId;
            request.LinkName = lnkName;
            request.InitObj = initObj;
            request.FinalObj = finalObj;
            request.DstObj = dstObj;
            BoolResponseMessage response = new BoolResponseMessage();
            
            // The answer is computed entirely on the server; this proxy only forwards the ids and
            // the link name.
            mInvokeMethod.InvokeMethod
              (mServer, PlasticMethods.ExistsIntervalTo, request, response);
            
            return response.Response;
        }

        ///<Summary>
        /// Returns the link with the specified id
        ///</Summary>
        LinkInfo ILinkHandler.GetLinkInfo(long repId, long linkId)
        {
            GetLinkInfoMessage request = new GetLinkInfoMessage();
            request.RepId = repId;
            request.LinkId = linkId;
            LinkInfoResponseMessage response = new LinkInfoResponseMessage();

            // Only the id is sent, so whatever the server returns for an unknown id reaches the
            // caller unchanged.
            mInvokeMethod.InvokeMethod
              (mServer, PlasticMethods.GetLinkInfo, request, response);

            return response.LinkInfo;
        }

        ///<Summary>
        /// Returns the link with the specified name
        ///</Summary>
        LinkInfo ILinkHandler.GetLinkInfoByName(long repId, string lnkName)
        {
            // The lookup is by name alone within the repository given by repId.
            GetLinkInfoByNameMessage request = new GetLinkInfoByNameMessage();
            request.RepId = repId;
            request.LinkName = lnkName;
            LinkInfoResponseMessage response = new LinkInfoResponseMessage();

            mInvokeMethod.InvokeMethod
              (mServer, PlasticMethods.GetLinkInfoByName, request, response);

            return response.LinkInfo;        
        }

        ///<Summary>
        /// Returns a list of all links available in the repository.
        ///</Summary>
        LinkInfo[] ILinkHandler.GetLinkList(long repId)
        {
            GetLinkListMessage request = new GetLinkListMessage();
            request.RepId = repId;
            LinkInfoArrayResponseMessage response = new LinkInfoArrayResponseMessage();
            
            // The whole list comes back in a single reply, so a repository with many links yields
            // one large response.
            mInvokeMethod.InvokeMethod
              (mServer, PlasticMethods.GetLinkList, request, response);
            
            return response.LinkInfoArray;
        }

        ///<Summary>
        /// Verifies the existence of a link between the communicated objects
        ///</Summary>
        bool ILinkHandler.LinkExists(long repId, string lnkName, long srcObjId, long dstObjId)
        {
            LinkExistsMessage request = new LinkExistsMessage();
            request.RepId = repId;
            request.LinkName = lnkName;
            request.SrcObjId = srcObjId;
            request.DstObjId = dstObjId;
            BoolResponseMessage response = new BoolResponseMessage();
            
            mInvokeMethod.InvokeMethod
              (mServer, PlasticMethods.LinkExists, request, response);
            
            return response.Response;
        }

        ///<Summary>
        /// Creates a new link between the specified source and destination ids
        ///</Summary>
        long ILinkHandler.LinkObjects(long repId, string linkName, long srcObjId, long dstObjId)
        {
            // The value returned is the long read from the server's reply, as the server produced
            // it.
            LinkObjectsMessage request = new LinkObjectsMessage();
            request.RepId = repId;
            request.LinkName = linkName;
            request.SrcObjId = srcObjId;
            request.DstObjId = dstObjId;
            Int64ResponseMessage response = new Int64ResponseMessage();
            
            mInvokeMethod.InvokeMethod
              (mServer, PlasticMethods.LinkObjects, request, response);
            
            return response.Response;
        }

        ///<Summary>
        /// Creates a new link between the specified source and destination ids and the
        /// specified creation date.
        ///</Summary>
        long ILinkHandler.LinkObjects(long repId, string linkName,
                                      long srcObjId, long dstObjId, ulong utcTimeTicks)
        {
            // This overload maps to a separate server method so that the caller, not the server,
            // sets the creation time in UTC ticks.
            LinkObjectsWithUtcTimeTicksMessage request = new LinkObjectsWithUtcTimeTicksMessage();
            request.RepId = repId;
            request.LinkName = linkName;
            request.SrcObjId = srcObjId;
            request.DstObjId = dstObjId;
            request.UtcTimeTicks = utcTimeTicks;
            Int64ResponseMessage response = new Int64ResponseMessage();
            
            // The method id must match the message type; sending this request under LinkObjects
            // would not carry the time.
            mInvokeMethod.InvokeMethod
              (mServer, PlasticMethods.LinkObjectsWithUtcTimeTicks, request, response);
            
            return response.Response;
        }

        ///<Summary>
        /// Renames the specified link.
        ///</Summary>
        void ILinkHandler.RenameLink(long repId, long linkId, string newName)
        {
            // The link is picked by id and only the new name is sent.
            RenameLinkMessage request = new RenameLinkMessage();
            request.RepId = repId;
            request.LinkId = linkId;
            request.NewName = newName;
            VoidMessage response = new VoidMessage();

            mInvokeMethod.InvokeMethod
              (mServer, PlasticMethods.RenameLink, request, response);
        }

        ///<Summary>
        /// Unlinks the specified source and destination ids.
        ///</Summary>
        void ILinkHandler.UnlinkObjects(long repId, string linkName, long srcObjId, long dstObjId)
        {
            // The link to remove is named by its type and both object ids, not by a link id.
            UnlinkObjectsMessage request = new UnlinkObjectsMessage();
            request.RepId = repId;
            request.LinkName = linkName;
            request.SrcObjId = srcObjId;
            request.DstObjId = dstObjId;
            VoidMessage response = new VoidMessage();

            mInvokeMethod.InvokeMethod
              (mServer, PlasticMethods.UnlinkObjects, request, response);
        }
        #endregion

        /// <summary>
        /// Returns the IInvokeMethod used by this handler.  
        /// </summary>
        IInvokeMethod IPlasticProtocolProxy.GetInvokeMethod()
        {
            // This exposes the transport the proxy was built with, so callers can reach the same
            // connection.
            return mInvokeMethod;
        }
    }
}
