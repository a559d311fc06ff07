/*
 * Implements the attribute operations as remote calls. Each method copies its arguments into a
 * request message, passes it with an empty response message to the injected IInvokeMethod under
 * the matching PlasticMethods id, and returns a field of that response once Invoke has filled it.
 * Methods answered with a VoidMessage return nothing. The proxy has no try/catch and keeps no
 * state beyond the server and the invoker, so calls are independent and any exception from Invoke
 * reaches the caller unchanged.
 */
using System;
using System.Collections;
using System.Collections.Generic;

using Codice.CM.Common;
using Codice.CM.Interfaces;

using PlasticPipe.PlasticProtocol.Messages;

namespace PlasticPipe.PlasticProtocol.Client.Proxies
{
    /// <summary>
    /// Client side of IAttributeHandler: each call is one request and response with the server.
    /// </summary>
    public class AttributeHandlerProxy : IAttributeHandler, IPlasticProtocolProxy
    {
        /// <summary>
        /// Both references are used by every call, and GetInvokeMethod hands back this same
        /// invoker.
        /// </summary>
        public AttributeHandlerProxy(PlasticServer server, IInvokeMethod invokeMethod)
        {
            mServer = server;
            mInvokeMethod = invokeMethod;
        }

        /// <summary>
        /// The returned AttributeInfo is the one read from the response, not the attrInfo argument
        /// that was sent.
        /// </summary>
        AttributeInfo IAttributeHandler.CreateAttribute(RepId repId, AttributeInfo attrInfo)
        {
            CreateAttributeMessage request = new CreateAttributeMessage();
            request.RepId = repId;
            request.AttributeInfo = attrInfo;

            AttributeInfoResponseMessage response = new AttributeInfoResponseMessage();

            // Invoke fills the response object in place, so its AttributeInfo field is read only
            // after this call returns.
            mInvokeMethod.Invoke(
                mServer, PlasticMethods.CreateAttribute, request, response);

            return response.AttributeInfo;
        }

        void IAttributeHandler.DeleteAttribute(RepId repId, long attributeId)
        {
            DeleteAttributeMessage request = new DeleteAttributeMessage();
            request.RepId = repId;
            request.AttributeId = attributeId;

            VoidMessage response = new VoidMessage();

            mInvokeMethod.Invoke(
                mServer, PlasticMethods.DeleteAttribute, request, response);
        }

        void IAttributeHandler.RenameAttribute(RepId repId, long attributeId, string newName)
        {
            RenameAttributeMessage request = new RenameAttributeMessage();
            request.RepId = repId;
            request.AttributeId = attributeId;
            request.NewName = newName;

            VoidMessage response = new VoidMessage();

            mInvokeMethod.Invoke(
                mServer, PlasticMethods.RenameAttribute, request, response);
        }

        /// <summary>
        /// Both arrays are passed on as they are. The message writes each one with its own count,
        /// and nothing here checks that the two have the same length.
        /// </summary>
        void IAttributeHandler.AddAttributesToObjects(RepId repId, long attributeId, long[] objectIds, string[] attributeValues)
        {
            AddAttributesToObjectsMessage request = new AddAttributesToObjectsMessage();
            request.RepId = repId;
            request.AttributeId = attributeId;
            request.ObjectIds = objectIds;
            request.AttributeValues = attributeValues;

            VoidMessage response = new VoidMessage();

            mInvokeMethod.Invoke(
                mServer, PlasticMethods.AddAttributesToObjects, request, response);
        }

        /// <summary>
        /// Takes objectId before attributeId, unlike the other calls here, and the message writes
        /// the two ids in that same order.
        /// </summary>
        void IAttributeHandler.DeleteAttributeFromObject(RepId repId, long objectId, long attributeId)
        {
            DeleteAttributeFromObjectMessage request = new DeleteAttributeFromObjectMessage();
            request.RepId = repId;
            request.ObjectId = objectId;
            request.AttributeId = attributeId;

            VoidMessage response = new VoidMessage();

            mInvokeMethod.Invoke(
                mServer, PlasticMethods.DeleteAttributeFromObject, request, response);
        }

        AttributeInfo IAttributeHandler.GetAttributeInfo(RepId repId, long attributeId)
        {
            GetAttributeInfoMessage request = new GetAttributeInfoMessage();
            request.RepId = repId;
            request.AttributeId = attributeId;

            AttributeInfoResponseMessage response = new AttributeInfoResponseMessage();

            mInvokeMethod.Invoke(
                mServer, PlasticMethods.GetAttributeInfo, request, response);

            return response.AttributeInfo;
        }

        /// <summary>
        /// Looks the attribute up by name instead of by id and returns whatever AttributeInfo the
        /// response holds.
        /// </summary>
        AttributeInfo IAttributeHandler.GetAttributeInfoByName(RepId repId, string attributeName)
        {
            GetAttributeInfoByNameMessage request = new GetAttributeInfoByNameMessage();
            request.RepId = repId;
            request.AttributeName = attributeName;

            AttributeInfoResponseMessage response = new AttributeInfoResponseMessage();

            mInvokeMethod.Invoke(
                mServer, PlasticMethods.GetAttributeInfoByName, request, response);

            return response.AttributeInfo;
        }

        /// <summary>
        /// The untyped objIds list goes into a message that unboxes every element as long, so it
        /// has to hold long values.
        /// </summary>
        IList IAttributeHandler.GetAttributeRealizationForObjects(RepId repId, IList objIds)
        {
            GetAttributeRealizationForObjectsMessage request = new GetAttributeRealizationForObjectsMessage();
            request.RepId = repId;
            request.ObjectIds = objIds;

            AttributeRealizationInfoListResponseMessage response = new AttributeRealizationInfoListResponseMessage();

            mInvokeMethod.Invoke(
                mServer, PlasticMethods.GetAttributeRealizationForObjects, request, response);

            return response.AttrRealizationList;
        }

        /// <summary>
        /// This overload also sends an attribute name and uses its own method id,
        /// GetAttributeRealizationForObjectsByAttName. It shares the response type with the
        /// overload above.
        /// </summary>
        IList<AttributeRealizationInfo> IAttributeHandler.GetAttributeRealizationForObjects(RepId repId, string attribute, IList<long> objIds)
        {
            GetAttributeRealizationForObjectsByAttNameMessage request = new GetAttributeRealizationForObjectsByAttNameMessage();
            request.RepId = repId;
            request.Attribute = attribute;
            request.ObjectIds = objIds;

            AttributeRealizationInfoListResponseMessage response = new AttributeRealizationInfoListResponseMessage();

            mInvokeMethod.Invoke(
                mServer, PlasticMethods.GetAttributeRealizationForObjectsByAttName, request, response);

            return response.AttrRealizationList;
        }

        /// <summary>
        /// The attribute's values come back as the untyped IList held in the response.
        /// </summary>
        IList IAttributeHandler.GetValuesForAttribute(RepId repId, string attributeName)
        {
            GetValuesForAttributeMessage request = new GetValuesForAttributeMessage();
            request.RepId = repId;
            request.AttributeName = attributeName;

            ValuesForAttributeResponseMessage response = new ValuesForAttributeResponseMessage();

            mInvokeMethod.Invoke(
                mServer, PlasticMethods.GetValuesForAttribute, request, response);

            return response.AttributeValues;
        }

        /// <summary>
        /// Exposes only the invoker through IPlasticProtocolProxy, not the server reference.
        /// </summary>
        IInvokeMethod IPlasticProtocolProxy.GetInvokeMethod()
        {
            return mInvokeMethod;
        }

        readonly PlasticServer mServer;
        readonly IInvokeMethod mInvokeMethod;
    }
}
