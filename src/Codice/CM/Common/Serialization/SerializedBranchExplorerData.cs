/*
 * Packs branch explorer data (branches, changesets, labels, links and a map of owner ids to SEIDs)
 * into a DataSet that serializes itself as one binary blob under the "data" key. GetObjectData
 * writes the SEID map first, then the table count, then each table as its name, its row count and
 * its rows in a fixed column order. The deserialization constructor reads the same layout back in
 * the same order. Changeset rows are written with an owner id and read back with that owner's SEID
 * data, so the map must be restored before any changesets table. Dates travel as tick counts.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Globalization;
using System.Runtime.Serialization;
using System.Data;

using Codice.CM.Common;
using Codice.CM.Common.Serialization;


using Codice.LogWrapper;

namespace Codice.CM.Common.Serialization
{
    /// <summary>
    /// Both constructors set Locale to the invariant culture, so string comparison in these tables
    /// does not vary with the machine's culture.
    /// </summary>
    [Serializable]
    public class SerializedBranchExplorerData : System.Data.DataSet
        , ISerializable
    {
        /// <summary>
        /// Static and shared by all instances; whichever constructor runs first assigns it, so it
        /// is already set when GetObjectData logs.
        /// </summary>
        static ILog mLog;

        /// <summary>
        /// Keyed by the owner id that changeset rows carry; when changesets are read back, each
        /// owner id is replaced by the Data of the SEID stored under that key.
        /// </summary>
        public Dictionary<Int64, SEID > Seids
        {
            get { return mSeids; }
            set { mSeids = value; }
        }

        public Dictionary<Int64, SEID > mSeids = new Dictionary<Int64, SEID>();

        public SerializedBranchExplorerData(){

            if(mLog == null)
                mLog = LogManager.GetLogger("BrEx");

            Locale = CultureInfo.InvariantCulture;
        }

        /// <summary>
        /// Runtime serialization calls this constructor; a null "data" entry leaves the data set
        /// with no tables and an empty SEID map.
        /// </summary>
        public SerializedBranchExplorerData(
            SerializationInfo si,
            StreamingContext context)
        {
            if(mLog == null)
                mLog = LogManager.GetLogger("BrEx");

            Locale = CultureInfo.InvariantCulture;

            var buffer = si.GetValue("data", typeof(byte[])) as byte[];
            if (buffer != null)
            {
                using (MemoryStream ms = new MemoryStream(buffer))
                {
                    PlasticBinaryReader reader = new PlasticBinaryReader(ms);
                    // The reader consumes the buffer in exactly the order GetObjectData wrote it.
                    Deserialize(reader);
                    reader.Close();
                }
            }
        }

        public override void GetObjectData(
            SerializationInfo info,
            StreamingContext context)
        {
            // Serializes everything into a memory stream, stores the stream's buffer as a single
            // byte array, and logs elapsed milliseconds and stream length.
            using (MemoryStream ms = new MemoryStream())
            {
                PlasticBinaryWriter writer = new PlasticBinaryWriter(ms);
                long tick = Environment.TickCount;
                Serialize(writer);
                info.AddValue("data", ms.GetBuffer());

                mLog.DebugFormat("BrEx serialization {0} ms, {1} bytes",
                    Environment.TickCount - tick, ms.Length);
                writer.Close();
            }
        }

        /// <summary>
        /// Layout: SEID section, Int32 table count, then each table. The SEIDs go first because
        /// reading a changesets table resolves owner ids through the restored map.
        /// </summary>
        void Serialize(PlasticBinaryWriter writer)
        {
            int tablesCount = Tables.Count;
            SerializeSeids(writer);

            writer.WriteInt32(tablesCount);
            for (int i = 0; i < tablesCount; ++i)
                SerializeTable(writer, Tables[i]);
        }

        /// <summary>
        /// Writes an Int32 entry count, then each key as Int64 followed by its serialized SEID;
        /// entry order does not matter because entries are re-keyed on reading.
        /// </summary>
        void SerializeSeids (PlasticBinaryWriter writer)
        {
            writer.WriteInt32(Seids.Count);
            foreach (long key in Seids.Keys)
            {
                SEID seid = Seids[key];
                writer.WriteInt64(key);
                SerializedSecurityObjectManager.SerializeSEID(seid, writer);
            }
        }

        /// <summary>
        /// Mirrors Serialize step for step; any change to the write order must be repeated here, or
        /// every later value is read from the wrong position.
        /// </summary>
        void Deserialize(PlasticBinaryReader reader)
        {
            long tick = Environment.TickCount;

            DeserializeSeids(reader);

            int tablesCount = reader.ReadInt32();
            for (int i = 0; i < tablesCount; ++i)
                DeserializeTable(reader);

            mLog.DebugFormat("BrEx deserialization {0}ms",
                Environment.TickCount - tick);
        }

        void DeserializeSeids(PlasticBinaryReader reader)
        {
            int seidKeyCount = reader.ReadInt32();
            // Dictionary.Add throws on a repeated key, so a stream holding the same key twice
            // makes deserialization fail.
            mSeids.Clear();
            for(int i = 0; i < seidKeyCount; ++i)
            {
                long key = reader.ReadInt64();
                mSeids.Add(key, SerializedSecurityObjectManager.DeserializeSEID(reader));
            }
        }

        /// <summary>
        /// Writes the table name and row count, then the rows through the method for that name; a
        /// table with any other name gets only its name and count.
        /// </summary>
        void SerializeTable(PlasticBinaryWriter writer, DataTable t)
        {
            writer.WriteString(t.TableName);
            writer.WriteInt32(t.Rows.Count);

            switch(t.TableName)
            {
                case "Branches": SerializeBranches(writer, t); break;
                case "Changesets": SerializeChangesets(writer, t); break;
                case "Labels": SerializeLabels(writer, t); break;
                case "Links": SerializeLinks(writer, t); break;
            }
        }

        /// <summary>
        /// Builds a fresh table with invariant locale, then lets the method for that name add
        /// columns and read the row count and rows; the table is added to Tables whatever its name.
        /// </summary>
        void DeserializeTable(PlasticBinaryReader reader)
        {
            DataTable t = new DataTable();
            t.Locale = CultureInfo.InvariantCulture;
            t.TableName = reader.ReadString();

            switch(t.TableName)
            {
                case "Branches":
                    DeserializeBranches(reader, t);
                    break;
                case "Changesets":
                    DeserializeChangesets(reader, t);
                    break;
                case "Labels":
                    DeserializeLabels(reader, t);
                    break;
                case "Links":
                    DeserializeLinks(reader, t);
                    break;
            }
            Tables.Add(t);
        }

        /// <summary>
        /// Seven values per row in a fixed order. Convert.ToString turns a DBNull name into an
        /// empty string, but Convert.ToInt64 on a DBNull id throws.
        /// </summary>
        void SerializeBranches(PlasticBinaryWriter writer, DataTable t)
        {
            foreach(DataRow row in t.Rows)
            {
                writer.WriteInt64(Convert.ToInt64(row["BRID"]));
                writer.WriteInt64(Convert.ToInt64(row["BRPARENT"]));
                writer.WriteInt64(Convert.ToInt64(row["HEADCS"]));
                writer.WriteString(Convert.ToString(row["BRNAME"]));
                writer.WriteInt64(ConvertDateTimeToTicks(row["BRDATE"]));
                writer.WriteInt64(Convert.ToInt64(row["GUIDHIGH"]));
                writer.WriteInt64(Convert.ToInt64(row["GUIDLOW"]));
            }
        }

        /// <summary>
        /// Columns are declared in the order the row arrays fill them; dates come back as DateTime
        /// built from ticks, whatever form they had when written.
        /// </summary>
        void DeserializeBranches(PlasticBinaryReader reader, DataTable t)
        {
            t.Columns.Add("BRID", typeof(long));
            t.Columns.Add("BRPARENT", typeof(long));
            t.Columns.Add("HEADCS", typeof(long));
            t.Columns.Add("BRNAME", typeof(String));
            t.Columns.Add("BRDATE", typeof(DateTime));
            t.Columns.Add("GUIDHIGH", typeof(long));
            t.Columns.Add("GUIDLOW", typeof(long));

            int rowCount = reader.ReadInt32();
            for(int i = 0; i < rowCount; ++i)
            {
                // Array elements are evaluated left to right, so these reads follow the write
                // order of SerializeBranches.
                t.Rows.Add(new object[] {
                    reader.ReadInt64(),
                    reader.ReadInt64(),
                    reader.ReadInt64(),
                    reader.ReadString(),
                    new DateTime(reader.ReadInt64()),
                    reader.ReadInt64(),
                    reader.ReadInt64()});
            }
        }

        /// <summary>
        /// FIDOWNER is written as a plain Int64 owner id; the reading side swaps it for SEID data
        /// from the map.
        /// </summary>
        void SerializeChangesets(PlasticBinaryWriter writer, DataTable t)
        {
            foreach (DataRow row in t.Rows)
            {
                writer.WriteInt64(Convert.ToInt64(row["IOBJID"]));
                writer.WriteInt64(Convert.ToInt64(row["ICHANGESETID"]));
                writer.WriteInt64(Convert.ToInt64(row["FIDOWNER"]));
                writer.WriteInt64(Convert.ToInt64(row["IPARENTID"]));
                writer.WriteInt64(Convert.ToInt64(row["FIDBRANCH"]));
                writer.WriteInt64(ConvertDateTimeToTicks(row["DTIMESTAMP"]));
                writer.WriteString(Convert.ToString(row["SSERVER"]));
                writer.WriteString(Convert.ToString(row["SREPOSITORY"]));
                writer.WriteInt64(Convert.ToInt64(row["IGUIDHIGH"]));
                writer.WriteInt64(Convert.ToInt64(row["IGUIDLOW"]));
            }
        }

        /// <summary>
        /// The third column is SEIDDATA rather than FIDOWNER, so the rebuilt table differs in shape
        /// from the one that was written.
        /// </summary>
        void DeserializeChangesets(PlasticBinaryReader reader, DataTable t)
        {
            t.Columns.Add("IOBJID", typeof(long));
            t.Columns.Add("ICHANGESETID", typeof(long));
            t.Columns.Add("SEIDDATA", typeof(String));
            t.Columns.Add("IPARENTID", typeof(long));
            t.Columns.Add("FIDBRANCH", typeof(long));
            t.Columns.Add("DTIMESTAMP", typeof(DateTime));
            t.Columns.Add("SSERVER", typeof(String));
            t.Columns.Add("SREPOSITORY", typeof(String));
            t.Columns.Add("IGUIDHIGH", typeof(long));
            t.Columns.Add("IGUIDLOW", typeof(long));

            int rowCount = reader.ReadInt32();
            for (int i = 0; i < rowCount; ++i)
            {
                // An owner id with no entry in mSeids makes the indexer throw
                // KeyNotFoundException, which stops the whole deserialization.
                t.Rows.Add(new object[] {
                    reader.ReadInt64(),
                    reader.ReadInt64(),
                    mSeids [reader.ReadInt64()].Data,
                    reader.ReadInt64(),
                    reader.ReadInt64(),
                    new DateTime(reader.ReadInt64()),
                    reader.ReadString(),
                    reader.ReadString(),
                    reader.ReadInt64(),
                    reader.ReadInt64()
                });
            }
        }

        /// <summary>
        /// Label rows are written as id, name, date ticks, changeset id, branch id and the two GUID
        /// halves.
        /// </summary>
        void SerializeLabels(PlasticBinaryWriter writer, DataTable t)
        {
            foreach (DataRow row in t.Rows)
            {
                writer.WriteInt64(Convert.ToInt64(row["LBID"]));
                writer.WriteString(Convert.ToString(row["LBNAME"]));
                writer.WriteInt64(ConvertDateTimeToTicks(row["LBDATE"]));
                writer.WriteInt64(Convert.ToInt64(row["CSETID"]));
                writer.WriteInt64(Convert.ToInt64(row["BRID"]));
                writer.WriteInt64(Convert.ToInt64(row["GUIDHIGH"]));
                writer.WriteInt64(Convert.ToInt64(row["GUIDLOW"]));
            }
        }

        void DeserializeLabels(PlasticBinaryReader reader, DataTable t)
        {
            t.Columns.Add("LBID", typeof(long));
            t.Columns.Add("LBNAME", typeof(String));
            t.Columns.Add("LBDATE", typeof(DateTime));
            t.Columns.Add("CSETID", typeof(long));
            t.Columns.Add("BRID", typeof(long));
            t.Columns.Add("GUIDHIGH", typeof(long));
            t.Columns.Add("GUIDLOW", typeof(long));

            int rowCount = reader.ReadInt32();
            for (int i = 0; i < rowCount; ++i)
            {
                t.Rows.Add(new object[] {
                    reader.ReadInt64(),
                    reader.ReadString(),
                    new DateTime(reader.ReadInt64()),
                    reader.ReadInt64(),
                    reader.ReadInt64(),
                    reader.ReadInt64(),
                    reader.ReadInt64()});
            }
        }

        /// <summary>
        /// Each of the three GUIDs is split into high and low Int64 halves, followed by the link
        /// name.
        /// </summary>
        void SerializeLinks(PlasticBinaryWriter writer, DataTable t)
        {
            foreach (DataRow row in t.Rows)
            {
                writer.WriteInt64(Convert.ToInt64(row["LINKGUIDHIGH"]));
                writer.WriteInt64(Convert.ToInt64(row["LINKGUIDLOW"]));
                writer.WriteInt64(Convert.ToInt64(row["SRCGUIDHIGH"]));
                writer.WriteInt64(Convert.ToInt64(row["SRCGUIDLOW"]));
                writer.WriteInt64(Convert.ToInt64(row["DSTGUIDHIGH"]));
                writer.WriteInt64(Convert.ToInt64(row["DSTGUIDLOW"]));
                writer.WriteString(Convert.ToString(row["LINKNAME"]));
            }
        }

        void DeserializeLinks(PlasticBinaryReader reader, DataTable t)
        {
            t.Columns.Add("LINKGUIDHIGH", typeof(long));
            t.Columns.Add("LINKGUIDLOW", typeof(long));
            t.Columns.Add("SRCGUIDHIGH", typeof(long));
            t.Columns.Add("SRCGUIDLOW", typeof(long));
            t.Columns.Add("DSTGUIDHIGH", typeof(long));
            t.Columns.Add("DSTGUIDLOW", typeof(long));
            t.Columns.Add("LINKNAME", typeof(String));

            int rowCount = reader.ReadInt32();
            for (int i = 0; i < rowCount; ++i)
            {
                t.Rows.Add(new object[] {
                    reader.ReadInt64(),
                    reader.ReadInt64(),
                    reader.ReadInt64(),
                    reader.ReadInt64(),
                    reader.ReadInt64(),
                    reader.ReadInt64(),
                    reader.ReadString()});
            }
        }

        /// <summary>
        /// A DateTime gives its Ticks directly; any other value must be a boxed long holding a
        /// Windows file time, which is converted to UTC ticks. For example, a file time of 0 gives
        /// 504911232000000000.
        /// </summary>
        long ConvertDateTimeToTicks(object o)
        {
            if (o is DateTime)
            {
                DateTime dt = (DateTime)(o);
                return dt.Ticks;
            }

            // This is an unboxing cast, so a boxed int or DBNull throws InvalidCastException here.
            return DateTime.FromFileTimeUtc((long)o).Ticks;
        }
    }
}
