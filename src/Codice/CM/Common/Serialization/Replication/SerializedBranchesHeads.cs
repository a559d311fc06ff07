/*
 * Uses the same count-then-items format for BranchHead lists, with -1 marking a null list.
 * Deserialize differs from the candidates version in two ways. It logs errors with their stack
 * trace before rethrowing them. It also logs the timing in a finally block, so the timing line
 * appears even when reading fails or the reader is null.
 */
using System;
using System.Collections.Generic;

using Codice.CM.Common.Replication;

namespace Codice.CM.Common.Serialization.Replication
{
    public class SerializedBranchesHeads : SerializationBase
    {
        List<BranchHead> mData;

        public List<BranchHead> Data { get { return mData; } }

        public SerializedBranchesHeads(List<BranchHead> data)
        {
            mData = data;
        }

        public override void Serialize(PlasticBinaryWriter bw)
        {
            int timer = Environment.TickCount;

            // Serialize Branch Heads
            SerializedSyncObjectManager manager = new SerializedSyncObjectManager();
            SerializeBranchesHeads(bw, manager);

            mLog.InfoFormat(
                "BranchesHeads[{0}] serialized in {1} ms.",
                mData == null ? 0 : mData.Count,
                Environment.TickCount - timer);
        }

        void SerializeBranchesHeads(
            PlasticBinaryWriter bw,
            SerializedSyncObjectManager serializator)
        {
            // -1 keeps a null list distinct from an empty one, which is written as 0.
            if (mData == null)
            {
                bw.WriteInt32(-1);
                return;
            }

            bw.WriteInt32(mData.Count);
            foreach (BranchHead b in mData)
            {
                serializator.SerializedBranchHead(b, bw);
            }
        }

        public override void Deserialize(PlasticBinaryReader br)
        {
            int timer = Environment.TickCount;

            // A bare throw after logging keeps the original exception and its stack for the
            // caller.
            try
            {
                if (br == null)
                    return;

                // Deserialize Branch Heads
                SerializedSyncObjectManager smanager = new SerializedSyncObjectManager();
                DeserializeBranchesHeads(br, smanager);
            }
            catch (Exception ex)
            {
                mLog.ErrorFormat("Error deserializing SerializedBranchesHeads. {0}", ex.Message);
                mLog.Debug(ex.StackTrace);
                throw;
            }
            finally
            {
                // Runs on every exit, including the early return for a null reader and the rethrow
                // path. In those cases mData still holds the constructor's list or a partly filled
                // one, so the count in this line is not always the count that was read.
                mLog.InfoFormat(
                    "BranchesHeads[{0}] deserialized in {1} ms.",
                    mData == null ? 0 : mData.Count,
                    Environment.TickCount - timer);
            }
        }

        void DeserializeBranchesHeads(
            PlasticBinaryReader br,
            SerializedSyncObjectManager serializator)
        {
            int count = br.ReadInt32();

            // The count is logged before the -1 check, so a null list shows up in the debug log as
            // -1.
            mLog.DebugFormat("DeserializeBranchesHeads. Count = {0}", count);

            // A count of -1 leaves mData as the constructor set it, so Data can still hold the
            // original list after reading.
            if (count == -1)
                return;

            // Any count other than -1, including 0, replaces the existing list. A negative count
            // other than -1 gives an empty list.
            mData = new List<BranchHead>();
            for (int i = 0; i < count; i++)
            {
                mData.Add(serializator.DeserializeBranchHead(br));
            }
        }
    }
}
