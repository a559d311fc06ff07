/*
 * Converts a DataSet to and from a length-prefixed block of BinaryFormatter bytes on the Plastic
 * binary writer and reader. SerializeDataSet writes an Int32 byte count and then the bytes, with
 * zero standing for a null DataSet. DeserializeDataSet reads that count, fills a buffer and
 * rebuilds the DataSet through a binder limited to a fixed type list. Both sides use the same
 * Remoting context and simple assembly naming, and read failures become a logged null.
 */
using System;
using System.IO;
using System.Data;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Formatters;
using System.Runtime.Serialization.Formatters.Binary;

using Codice.CM.Common.Serialization;

using Codice.LogWrapper;

namespace PlasticPipe.PlasticProtocol.Messages.Serialization
{
    public static class DataSetSerializer
    {
        public static void SerializeDataSet(
            DataSet queryResult, PlasticBinaryWriter writer)
        {
            // A null DataSet goes out as a zero length with no payload, which DeserializeDataSet
            // turns back into null.
            if (queryResult == null)
            {
                writer.WriteInt32(0);
                return;
            }

            StreamingContext ctx = new StreamingContext(
                StreamingContextStates.Remoting, null);

            BinaryFormatter binaryFormatter = new BinaryFormatter(null, ctx);
            binaryFormatter.AssemblyFormat = FormatterAssemblyStyle.Simple;

            using (MemoryStream serializationStream = new MemoryStream())
            {
                binaryFormatter.Serialize(serializationStream, queryResult);

                // After Serialize the position equals the bytes written, so a 1,200-byte payload
                // is sent as 1200 followed by those 1,200 bytes.
                writer.WriteInt32((int)serializationStream.Position);
                writer.WriteBytes(serializationStream.ToArray(),
                    0, (int)serializationStream.Position);
            }
        }

        public static DataSet DeserializeDataSet(
            PlasticBinaryReader reader)
        {
            int byteCount = reader.ReadInt32();
            if (byteCount == 0)
                return null;

            byte[] bytes = new byte[byteCount];
            try
            {
                int currentPos = 0;

                // Read may return fewer bytes than asked, so this loops until byteCount bytes
                // arrive, and a non-positive result means the stream ended early.
                while (currentPos < byteCount)
                {
                    int read = reader.Read(
                        bytes, currentPos, byteCount - currentPos);
                    if (read <= 0)
                        throw new EndOfStreamException();
                    currentPos += read;
                }

                StreamingContext ctx = new StreamingContext(
                    StreamingContextStates.Remoting, null);

                BinaryFormatter binaryFormatter = new BinaryFormatter(null, ctx);
                binaryFormatter.AssemblyFormat = FormatterAssemblyStyle.Simple;
                binaryFormatter.Binder = new DataSetTypesBinder();

                using (MemoryStream deserializationStream = new MemoryStream(bytes))
                {
                    // Because of the as cast, a payload whose root is not a DataSet yields null
                    // instead of an exception.
                    DataSet objRead = binaryFormatter.Deserialize(
                        deserializationStream) as DataSet;

                    return objRead;
                }
            }
            catch (Exception ex)
            {
                // A truncated stream, a rejected type or any other failure is logged and returned
                // as null, so callers see the same result as for a sent null.
                mLog.ErrorFormat(
                    "There was an error deserializing a dataset {0}", ex.Message);
                mLog.Debug(ex.StackTrace);
                return null;
            }
        }

        /// <summary>
        /// Binds only the types that a serialized DataSet holds; any other type in the payload
        /// stops the deserialization before it is built.
        /// </summary>
        class DataSetTypesBinder : SerializationBinder
        {
            public override Type BindToType(string assemblyName, string typeName)
            {
                foreach (Type type in mDataSetTypes)
                {
                    // Only the full type name is compared with the list; the assembly name does
                    // not take part.
                    if (type.FullName == typeName)
                        return type;
                }

                throw new SerializationException(
                    string.Format("Type {0} is not allowed in a dataset", typeName));
            }

            static readonly Type[] mDataSetTypes = new Type[] {
                typeof(DataSet), typeof(Version),
                typeof(SerializationFormat), typeof(SchemaSerializationMode) };
        }

        /// <summary>
        /// Used only by DeserializeDataSet to report failures.
        /// </summary>
        static readonly ILog mLog = LogManager.GetLogger("QuerySerializer");
    }
}
