/*
 * Serves the key-value methods on the server. It deserializes each request from the reader,
 * signals that reading is finished, calls the IKeyValueHandler and wraps its result in a response
 * message. The handler methods that take in a data packet release its buffer after the handler
 * returns or throws. Responses that carry a packet release the buffer when they are serialized. No
 * state is shared between calls other than the handler and the method range.
 */
using Codice.Accelerator.Interfaces;
using Codice.CM.Common.Serialization;

using PlasticPipe.PlasticProtocol.Messages;

namespace PlasticPipe.PlasticProtocol.Server.Stubs
{
    internal class KeyValueHandlerStub : IStub
    {
        internal KeyValueHandlerStub(IKeyValueHandler handler)
        {
            mKeyValueHandler = handler;
            // The range runs from GetKeyValues to GetKeyValuesWithData in PlasticMethods. Handles
            // answers from this range alone, so new methods need to fall inside it, or the range
            // must change.
            mMethodRange = new MethodRange
                {
                    Begin = PlasticMethods.GetKeyValues,
                    End = PlasticMethods.GetKeyValuesWithData
                };
        }

        public bool Handles(PlasticMethods method)
        {
            // This only tests membership in the range. ProcessMessage still returns null for a
            // method in the range that the switch does not list.
            return mMethodRange.Contains(method);
        }

        public INetworkMessage ProcessMessage(
            PlasticMethods method,
            PlasticBinaryReader reader,
            IStubReadFinished finished)
        {
            // Every case reads the whole request before touching the handler, so the reader is
            // fully consumed by the time Notify is called.
            switch(method)
            {
                case PlasticMethods.GetKeyValues:
                    return GetKeyValues(reader, finished);
                case PlasticMethods.GetValuesData:
                    return GetValuesData(reader, finished);
                case PlasticMethods.GetNewValueIds:
                    return GetNewValueIds(reader, finished);
                case PlasticMethods.SetValuesData:
                    return SetValuesData(reader, finished);
                case PlasticMethods.SetKeyValues:
                    return SetKeyValues(reader, finished);
                case PlasticMethods.DeleteKeys:
                    return DeleteKeys(reader, finished);
                case PlasticMethods.SetKeyValuesWithData:
                    return SetKeyValuesWithData(reader, finished);
                case PlasticMethods.GetKeyValuesWithData:
                    return GetKeyValuesWithData(reader, finished);
                // Returns null for any method not listed above.
                default:
                    return null;
            }
        }

        INetworkMessage GetKeyValues(
            PlasticBinaryReader reader,
            IStubReadFinished finished)
        {
            GetKeyValuesMessage message = new GetKeyValuesMessage();
            message.Deserialize(reader);
            // Notify is called once the request has been read and before the handler runs, so the
            // read is signalled as done before the lookup work starts.
            finished.Notify();

            var infos = mKeyValueHandler.GetKeyValues(
                message.Organization,
                message.NamespaceName,
                message.Keys,
                message.User);

            // The response's Version is not set here, so it is written with its default of 0.
            return new ValueInfoListResponseMessage
            {
                Values = infos
            };
        }

        INetworkMessage GetValuesData(
            PlasticBinaryReader reader,
            IStubReadFinished finished)
        {
            GetValuesDataMessage message = new GetValuesDataMessage();
            message.Deserialize(reader);
            finished.Notify();

            // The returned packet is wrapped in a DataPacketMessage and sent back as it is.
            DataPacket packet = mKeyValueHandler.GetValuesData(
                message.Organization,
                message.NamespaceName,
                message.Ids,
                message.Segments,
                message.User);

            return new DataPacketMessage
            {
                DataPacket = packet
            };
        }

        INetworkMessage GetNewValueIds(
            PlasticBinaryReader reader,
            IStubReadFinished finished)
        {
            GetNewValueIdsMessage message = new GetNewValueIdsMessage();
            message.Deserialize(reader);
            finished.Notify();

            // Count is passed through unchanged. Whatever list the handler returns is sent as the
            // id list and must not be null.
            var ids = mKeyValueHandler.GetNewValueIds(
                message.Organization,
                message.NamespaceName,
                message.Count,
                message.User);

            return new GetNewValueIdsResponseMessage
            {
                Values = ids
            };
        }

        INetworkMessage SetValuesData(
            PlasticBinaryReader reader,
            IStubReadFinished finished)
        {
            SetValuesDataMessage message = new SetValuesDataMessage();
            message.Deserialize(reader);
            finished.Notify();

            // The handler only borrows the packet. The finally block releases its buffer after the
            // handler returns or throws.
            try
            {
                mKeyValueHandler.SetValuesData(
                    message.Organization,
                    message.NamespaceName,
                    message.Packet,
                    message.User);

                return new VoidMessage();
            }
            finally
            {
                // Packet is never null after Deserialize, because Deserialize always creates one.
                // The check guards the release all the same.
                if(message.Packet != null)
                {
                    message.Packet.ReleaseBuffer();
                }
            }
        }

        INetworkMessage SetKeyValues(
            PlasticBinaryReader reader,
            IStubReadFinished finished)
        {
            SetKeyValuesMessage message = new SetKeyValuesMessage();
            message.Deserialize(reader);
            finished.Notify();

            // Keys and values are passed as the two separate lists that were read. Nothing here
            // pairs them or compares their lengths.
            mKeyValueHandler.SetKeyValues(
                message.Organization,
                message.NamespaceName,
                message.Keys,
                message.Values,
                message.User);

            return new VoidMessage();
        }

        INetworkMessage DeleteKeys(
            PlasticBinaryReader reader,
            IStubReadFinished finished)
        {
            DeleteKeysMessage message = new DeleteKeysMessage();
            message.Deserialize(reader);
            finished.Notify();

            mKeyValueHandler.DeleteKeys(
                message.Organization,
                message.NamespaceName,
                message.Keys,
                message.User);

            return new VoidMessage();
        }

        /// <summary>
        /// Works like SetValuesData, but the keys, sizes and hashes come with the packet. The
        /// buffer is again released in finally once the handler is done.
        /// </summary>
        INetworkMessage SetKeyValuesWithData(
            PlasticBinaryReader reader,
            IStubReadFinished finished)
        {
            SetKeyValuesWithDataMessage message = new SetKeyValuesWithDataMessage();
            message.Deserialize(reader);
            finished.Notify();

            try
            {
                mKeyValueHandler.SetKeyValuesWithData(
                    message.Organization,
                    message.NamespaceName,
                    message.Keys,
                    message.Sizes,
                    message.Hashes,
                    message.Packet,
                    message.User);

                return new VoidMessage();
            }
            finally
            {
                if(message.Packet != null)
                {
                    message.Packet.ReleaseBuffer();
                }
            }
        }

        INetworkMessage GetKeyValuesWithData(
            PlasticBinaryReader reader,
            IStubReadFinished finished)
        {
            GetKeyValuesWithDataMessage message = new GetKeyValuesWithDataMessage();
            message.Deserialize(reader);
            finished.Notify();

            // The result's packet is handed to the response. Its buffer is released when that
            // response is serialized, not here.
            var result = mKeyValueHandler.GetKeyValuesWithData(
                message.Organization,
                message.NamespaceName,
                message.Keys,
                message.User);

            return new GetKeyValuesWithDataResponseMessage
            {
                Values = result.Values,
                Packet = result.Packet
            };
        }

        /// <summary>
        /// Fixed at construction. Handles uses it to decide whether this stub owns a method.
        /// </summary>
        readonly MethodRange mMethodRange;
        /// <summary>
        /// Receives every decoded request. Its return values become the response messages.
        /// </summary>
        readonly IKeyValueHandler mKeyValueHandler;
    }
}
