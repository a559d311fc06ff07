/*
 * Answers link lookups on the server. Handles tells a caller whether a method falls in this stub's
 * fixed range, and ProcessMessage sends it to one private method for each request kind. Each of
 * those methods reads its request message from the reader and reports that reading is done. It
 * then passes the request fields, the resolved organization id and the current call context's
 * transaction, user and machine name to IServerLinkHandler, and wraps the result in a response
 * message.
 */
using Codice.CM.Common;
using Codice.CM.Common.Serialization;
using Codice.CM.Interfaces;

using PlasticPipe.PlasticProtocol.Messages;

namespace PlasticPipe.PlasticProtocol.Server.Stubs
{
    /// <summary>
    /// Decodes link requests and calls IServerLinkHandler within the caller's transaction.
    /// </summary>
    internal class LinkHandlerStub : IStub
    {
        /// <summary>
        /// The range is set only here, from GetLinkInfo to GetLinkList, and all fields are
        /// readonly, so what Handles accepts never changes after construction.
        /// </summary>
        internal LinkHandlerStub(IServerLinkHandler handler,
            IGetOrganizationId getOrganizationId)
        {
            mLinkHandler = handler;
            mGetOrganizationId = getOrganizationId;
            mMethodRange = new MethodRange();
            mMethodRange.Begin = PlasticMethods.GetLinkInfo;
            mMethodRange.End = PlasticMethods.GetLinkList;
        }

        public bool Handles(PlasticMethods method)
        {
            return mMethodRange.Contains(method);
        }

        /// <summary>
        /// Each method deserializes the whole request, calls Notify, then calls the handler.
        /// A method in the range without a case gets null back.
        /// </summary>
        public INetworkMessage ProcessMessage(
            PlasticMethods method,
            PlasticBinaryReader reader,
            IStubReadFinished finished)
        {
            switch (method)
            {
                case PlasticMethods.GetLinkInfo:
                    return GetLinkInfo(reader, finished);

                case PlasticMethods.GetLinkInfoByName:
                    return GetLinkInfoByName(reader, finished);

                case PlasticMethods.GetLinkList:
                    return GetLinkList(reader, finished);

                default:
                    return null;
            }
        }

        INetworkMessage GetLinkInfo(
            PlasticBinaryReader reader, IStubReadFinished finished)
        {
            GetLinkInfoMessage requestMsg = new GetLinkInfoMessage();
            requestMsg.Deserialize(reader);
            // Notify runs only after Deserialize has read the whole request, and before the
            // handler runs, so the handler call doesn't read from the reader.
            finished.Notify();

            LinkInfoResponseMessage rspMessage = new LinkInfoResponseMessage();
            // The transaction, user and machine name are read from CmCallContext.Current at
            // request time; an exception from the handler is not caught here and leaves
            // ProcessMessage.
            rspMessage.LinkInfo = mLinkHandler.GetLinkInfo(
                GetOrgId(),
                requestMsg.RepId,
                requestMsg.LinkId,
                CmCallContext.Current.GetCurrentTransaction(),
                CmCallContext.Current.GetUser(),
                CmCallContext.Current.GetMachineName());
            return rspMessage;
        }

        INetworkMessage GetLinkInfoByName(
            PlasticBinaryReader reader, IStubReadFinished finished)
        {
            GetLinkInfoByNameMessage requestMsg = new GetLinkInfoByNameMessage();
            requestMsg.Deserialize(reader);
            finished.Notify();

            LinkInfoResponseMessage rspMessage = new LinkInfoResponseMessage();
            // Same flow as GetLinkInfo, but the link is found by name within the given repository.
            rspMessage.LinkInfo = mLinkHandler.GetLinkInfoByName(
                GetOrgId(),
                requestMsg.RepId,
                requestMsg.LinkName,
                CmCallContext.Current.GetCurrentTransaction(),
                CmCallContext.Current.GetUser(),
                CmCallContext.Current.GetMachineName());
            return rspMessage;
        }

        INetworkMessage GetLinkList(
            PlasticBinaryReader reader, IStubReadFinished finished)
        {
            GetLinkListMessage requestMsg = new GetLinkListMessage();
            requestMsg.Deserialize(reader);
            finished.Notify();

            LinkInfoArrayResponseMessage rspMessage = new LinkInfoArrayResponseMessage();
            // The array the handler returns is placed in the response as is, with no filtering or
            // paging here.
            rspMessage.LinkInfoArray = mLinkHandler.GetLinkList(
                GetOrgId(),
                requestMsg.RepId,
                CmCallContext.Current.GetCurrentTransaction(),
                CmCallContext.Current.GetUser(),
                CmCallContext.Current.GetMachineName());
            return rspMessage;
        }

        uint GetOrgId()
        {
            // Resolves the current call's organization to its numeric id on every request, so each
            // handler call uses the caller's organization rather than a value fixed at
            // construction.
            return mGetOrganizationId.Get(CmCallContext.Current.GetOrganization());
        }

        readonly MethodRange mMethodRange;
        readonly IServerLinkHandler mLinkHandler;
        readonly IGetOrganizationId mGetOrganizationId;
    }
}
