/*
 * Fetches revision data packets for one repository through an IItemHandler. The current decryptor
 * is attached to each packet, and the packet is set to fail on data it cannot decrypt.
 * HandleEncryptionException.TryHandle can replace the decryptor through SetDecryptor after a
 * decryption error, and later requests then use the new one.
 */
using Codice.CM.Common;
using Codice.CM.Common.Serialization;
using Codice.CM.Common.Serialization.Replication;
using Codice.CM.Interfaces;
using Codice.Utils;

namespace Codice.Client.BaseCommands.Download
{
    public class StandardDataPacketDownloader
    {
        public StandardDataPacketDownloader(
            RepId repId,
            IItemHandler itemHandler,
            IDataDecryptor decryptor)
        {
            mRepId = repId;
            mItemHandler = itemHandler;
            mDecryptor = decryptor;
        }

        internal void SetDecryptor(IDataDecryptor decryptor)
        {
            mDecryptor = decryptor;
        }

        internal DataPacket GetSmallFilesData(long[] revIds)
        {
            // Small files are requested whole, as segment 0 for every revision.
            return GetObjectsData(revIds, ArrayBuilder.BuildArray<ulong>(revIds.Length, 0));
        }

        internal DataPacket GetSegmentData(long revId, ulong segment)
        {
            return GetObjectsData(new long[] { revId }, new ulong[] { segment });
        }

        internal DataPacket GetObjectsData(
            long[] revIds,
            ulong[] segments)
        {
            EnumDataType[] dataTypes = ArrayBuilder.BuildArray<EnumDataType>(
                    revIds.Length, EnumDataType.enData);

            DataPacket packet = mItemHandler.GetObjectsData(
                mRepId,
                revIds,
                dataTypes,
                segments);

            // A null packet from the handler is returned as is, with no crypto setup.
            if (packet == null)
            {
                return null;
            }

            packet.SetCryptoInfo(mDecryptor, null);
            packet.EnableFailOnNotDecryptedData();
            return packet;
        }

        internal IDataDecryptor GetDecryptor()
        {
            return mDecryptor;
        }

        readonly RepId mRepId;
        readonly IItemHandler mItemHandler;

        /// <summary>
        /// Volatile so that a decryptor set on one thread is seen by downloads running on other
        /// threads.
        /// </summary>
        volatile IDataDecryptor mDecryptor;
    }
}
