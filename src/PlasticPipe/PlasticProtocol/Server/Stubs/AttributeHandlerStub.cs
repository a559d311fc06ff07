/*
 * Serves the attribute group of protocol methods: the stub list asks Handles whether a method code
 * falls in this stub's range, then ProcessMessage sends the call to one handler per method. Each
 * handler deserializes its request message from the reader, calls finished.Notify once the request
 * is fully read, and only then calls IServerAttributeHandler. Every handler call takes the
 * organization id mapped from the current call context, plus that context's transaction, user and
 * machine name, and the create and add calls also take the author. The result is wrapped in a
 * response message, or in a VoidMessage for operations that return nothing.
 */
using System.Collections;

using Codice.CM.Common;
using Codice.CM.Common.Serialization;
using Codice.CM.Interfaces;

using PlasticPipe.PlasticProtocol.Messages;

namespace PlasticPipe.PlasticProtocol.Server.Stubs
{
    internal class AttributeHandlerStub : IStub
    {
        internal AttributeHandlerStub(IServerAttributeHandler handler,
            IGetOrganizationId getOrganizationId)
        {
            mAttributeHandler = handler;
            mGetOrganizationId = getOrganizationId;
            // The range runs from CreateAttribute to GetValuesForAttribute, so Handles answers for
            // every method code MethodRange.Contains puts between these two.
            mMethodRange = new MethodRange();
            mMethodRange.Begin = PlasticMethods.CreateAttribute;
            mMethodRange.End = PlasticMethods.GetValuesForAttribute;
        }

        public bool Handles(PlasticMethods method)
        {
            // Only checks the range; a method code inside it that has no case below still reaches
            // ProcessMessage and gets null.
            return mMethodRange.Contains(method);
        }

        public INetworkMessage ProcessMessage(
            PlasticMethods method,
            PlasticBinaryReader reader,
            IStubReadFinished finished)
        {
            // Each case reads exactly the request type of its method from the reader, so the
            // method code must match the bytes that follow it.
            switch (method)
            {
                case PlasticMethods.CreateAttribute:
                    return CreateAttribute(reader, finished);

                case PlasticMethods.DeleteAttribute:
                    return DeleteAttribute(reader, finished);

                case PlasticMethods.RenameAttribute:
                    return RenameAttribute(reader, finished);

                case PlasticMethods.AddAttributesToObjects:
                    return AddAttributesToObjects(reader, finished);

                case PlasticMethods.DeleteAttributeFromObject:
                    return DeleteAttributeFromObject(reader, finished);

                case PlasticMethods.GetAttributeInfo:
                    return GetAttributeInfo(reader, finished);

                case PlasticMethods.GetAttributeInfoByName:
                    return GetAttributeInfoByName(reader, finished);

                case PlasticMethods.GetAttributeRealizationForObjects:
                    return GetAttributeRealizationForObjects(reader, finished);

                case PlasticMethods.GetAttributeRealizationForObjectsByAttName:
                    return GetAttributeRealizationForObjectsByAttName(
                        reader, finished);

                case PlasticMethods.GetValuesForAttribute:
                    return GetValuesForAttribute(reader, finished);

                default:
                    // Null is returned for a method code with no case here.
                    return null;
            }
        }

        private INetworkMessage CreateAttribute(
            PlasticBinaryReader reader, IStubReadFinished finished)
        {
            CreateAttributeMessage requestMsg =
                new CreateAttributeMessage();

            // Deserialize reads the request from the connection's reader, so it must run before
            // Notify signals that the request has been read.
            requestMsg.Deserialize(reader);

            // Notify comes after the whole request is read and before the handler runs, so nothing
            // reads the connection's stream again for this request while the handler works.
            finished.Notify();

            // The organization id is looked up from the current call context for each request; the
            // repository id and attribute definition come from the client message.
            AttributeInfo attributeInfo = mAttributeHandler.CreateAttribute(
                mGetOrganizationId.Get(CmCallContext.Current.GetOrganization()),
                requestMsg.RepId,
                requestMsg.AttributeInfo,
                CmCallContext.Current.GetAuthor(),
                CmCallContext.Current.GetCurrentTransaction(),
                CmCallContext.Current.GetUser(),
                CmCallContext.Current.GetMachineName());

            // The created attribute, as returned by the handler, is sent back to the client.
            AttributeInfoResponseMessage rspMessage =
                new AttributeInfoResponseMessage();
            rspMessage.AttributeInfo = attributeInfo;
            return rspMessage;
        }

        private INetworkMessage DeleteAttribute(
            PlasticBinaryReader reader, IStubReadFinished finished)
        {
            DeleteAttributeMessage requestMsg =
                new DeleteAttributeMessage();

            requestMsg.Deserialize(reader);

            finished.Notify();

            mAttributeHandler.DeleteAttribute(
                mGetOrganizationId.Get(CmCallContext.Current.GetOrganization()),
                requestMsg.RepId,
                requestMsg.AttributeId,
                CmCallContext.Current.GetCurrentTransaction(),
                CmCallContext.Current.GetUser(),
                CmCallContext.Current.GetMachineName());

            // A VoidMessage is returned when the operation succeeds; an exception from the handler
            // leaves this method without a response.
            return new VoidMessage();
        }

        private INetworkMessage RenameAttribute(
            PlasticBinaryReader reader, IStubReadFinished finished)
        {
            RenameAttributeMessage requestMsg =
                new RenameAttributeMessage();

            requestMsg.Deserialize(reader);

            finished.Notify();

            mAttributeHandler.RenameAttribute(
                mGetOrganizationId.Get(CmCallContext.Current.GetOrganization()),
                requestMsg.RepId,
                requestMsg.AttributeId,
                requestMsg.NewName,
                CmCallContext.Current.GetCurrentTransaction(),
                CmCallContext.Current.GetUser(),
                CmCallContext.Current.GetMachineName());
            return new VoidMessage();
        }

        private INetworkMessage AddAttributesToObjects(
            PlasticBinaryReader reader, IStubReadFinished finished)
        {
            AddAttributesToObjectsMessage requestMsg =
                new AddAttributesToObjectsMessage();

            requestMsg.Deserialize(reader);

            finished.Notify();

            // Adds the attribute to every object in ObjectIds with the values from the request,
            // recorded with the current author.
            mAttributeHandler.AddAttributesToObjects(
                mGetOrganizationId.Get(CmCallContext.Current.GetOrganization()),
                requestMsg.RepId,
                requestMsg.AttributeId,
                requestMsg.ObjectIds,
                requestMsg.AttributeValues,
                CmCallContext.Current.GetAuthor(),
                CmCallContext.Current.GetCurrentTransaction(),
                CmCallContext.Current.GetUser(),
                CmCallContext.Current.GetMachineName());
            return new VoidMessage();
        }

        private INetworkMessage DeleteAttributeFromObject(
            PlasticBinaryReader reader, IStubReadFinished finished)
        {
            DeleteAttributeFromObjectMessage requestMsg =
                new DeleteAttributeFromObjectMessage();

            requestMsg.Deserialize(reader);

            finished.Notify();

            // One object and one attribute per request, unlike AddAttributesToObjects, which takes
            // a list of objects.
            mAttributeHandler.DeleteAttributeFromObject(mGetOrganizationId.Get(
                    CmCallContext.Current.GetOrganization()),
                requestMsg.RepId,
                requestMsg.ObjectId,
                requestMsg.AttributeId,
                CmCallContext.Current.GetCurrentTransaction(),
                CmCallContext.Current.GetUser(),
                CmCallContext.Current.GetMachineName());
            return new VoidMessage();
        }

        private INetworkMessage GetAttributeInfo(
            PlasticBinaryReader reader, IStubReadFinished finished)
        {
            GetAttributeInfoMessage requestMsg =
                new GetAttributeInfoMessage();

            requestMsg.Deserialize(reader);

            finished.Notify();

            // Looks the attribute up by id; GetAttributeInfoByName does the same by name.
            AttributeInfo attributeInfo = mAttributeHandler.GetAttributeInfo(
                mGetOrganizationId.Get(CmCallContext.Current.GetOrganization()),
                requestMsg.RepId,
                requestMsg.AttributeId,
                CmCallContext.Current.GetCurrentTransaction(),
                CmCallContext.Current.GetUser(),
                CmCallContext.Current.GetMachineName());

            AttributeInfoResponseMessage rspMessage =
                new AttributeInfoResponseMessage();
            rspMessage.AttributeInfo = attributeInfo;
            return rspMessage;
        }

        private INetworkMessage GetAttributeInfoByName(
            PlasticBinaryReader reader, IStubReadFinished finished)
        {
            GetAttributeInfoByNameMessage requestMsg =
                new GetAttributeInfoByNameMessage();

            requestMsg.Deserialize(reader);

            finished.Notify();

            AttributeInfo attributeInfo = mAttributeHandler.GetAttributeInfoByName(
                mGetOrganizationId.Get(CmCallContext.Current.GetOrganization()),
                requestMsg.RepId,
                requestMsg.AttributeName,
                CmCallContext.Current.GetCurrentTransaction(),
                CmCallContext.Current.GetUser(),
                CmCallContext.Current.GetMachineName());

            AttributeInfoResponseMessage rspMessage =
                new AttributeInfoResponseMessage();
            rspMessage.AttributeInfo = attributeInfo;
            return rspMessage;
        }

        private INetworkMessage GetAttributeRealizationForObjects(
            PlasticBinaryReader reader, IStubReadFinished finished)
        {
            GetAttributeRealizationForObjectsMessage requestMsg =
                new GetAttributeRealizationForObjectsMessage();

            requestMsg.Deserialize(reader);

            finished.Notify();

            // The handler returns a non-generic IList, which is cast to the generic list the
            // response message holds.
            IList attrRealInfos =
                mAttributeHandler.GetAttributeRealizationForObjects(
                    mGetOrganizationId.Get(CmCallContext.Current.GetOrganization()),
                    requestMsg.RepId,
                    requestMsg.ObjectIds,
                    CmCallContext.Current.GetCurrentTransaction(),
                    CmCallContext.Current.GetUser(),
                    CmCallContext.Current.GetMachineName());

            AttributeRealizationInfoListResponseMessage rspMessage =
                new AttributeRealizationInfoListResponseMessage();
            rspMessage.AttrRealizationList = (System.Collections.Generic.List<Codice.CM.Common.AttributeRealizationInfo>)attrRealInfos;
            return rspMessage;
        }

        private INetworkMessage GetAttributeRealizationForObjectsByAttName(
            PlasticBinaryReader reader, IStubReadFinished finished)
        {
            GetAttributeRealizationForObjectsByAttNameMessage requestMsg =
                new GetAttributeRealizationForObjectsByAttNameMessage();

            requestMsg.Deserialize(reader);

            finished.Notify();

            // Uses the handler overload that also takes the attribute, so the result is limited to
            // that attribute on the given objects.
            System.Collections.Generic.IList<AttributeRealizationInfo> attrRealInfos =
                mAttributeHandler.GetAttributeRealizationForObjects(
                    mGetOrganizationId.Get(CmCallContext.Current.GetOrganization()),
                    requestMsg.RepId,
                    requestMsg.Attribute,
                    requestMsg.ObjectIds,
                    CmCallContext.Current.GetCurrentTransaction(),
                    CmCallContext.Current.GetUser(),
                    CmCallContext.Current.GetMachineName());

            AttributeRealizationInfoListResponseMessage rspMessage =
                new AttributeRealizationInfoListResponseMessage();
            // The as-cast gives null when the handler returns an IList that is not a List of
            // AttributeRealizationInfo.
            rspMessage.AttrRealizationList = attrRealInfos as System.Collections.Generic.List<AttributeRealizationInfo>;
            return rspMessage;
        }

        private INetworkMessage GetValuesForAttribute(
            PlasticBinaryReader reader, IStubReadFinished finished)
        {
            GetValuesForAttributeMessage requestMsg =
                new GetValuesForAttributeMessage();

            requestMsg.Deserialize(reader);

            finished.Notify();

            // Returns the values in use for the named attribute in the repository; the list goes
            // into the response unchanged.
            IList values = mAttributeHandler.GetValuesForAttribute(
                mGetOrganizationId.Get(CmCallContext.Current.GetOrganization()),
                requestMsg.RepId,
                requestMsg.AttributeName,
                CmCallContext.Current.GetCurrentTransaction(),
                CmCallContext.Current.GetUser(),
                CmCallContext.Current.GetMachineName());

            ValuesForAttributeResponseMessage rspMessage =
                new ValuesForAttributeResponseMessage();
            rspMessage.AttributeValues = values;
            return rspMessage;
        }

        /// <summary>
        /// Set once in the constructor and only read by Handles.
        /// </summary>
        readonly MethodRange mMethodRange;

        readonly IServerAttributeHandler mAttributeHandler;
        readonly IGetOrganizationId mGetOrganizationId;
    }
}
