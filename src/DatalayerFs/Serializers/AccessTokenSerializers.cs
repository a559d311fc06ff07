/*
 * Defines the packed 52-byte layout of an access token row and appends such rows to a
 * memory-mapped storage file. AccessTokenRow holds a 16-byte id, an owner id and four long fields
 * with no padding. Its constructor and GetId convert the id through the shared WriteGuid and
 * ReadGuid helpers. AccessTokenWriter.Write reserves exactly StructSize bytes at the file's append
 * position and copies one row into them. It releases the append pointer on every path, passing
 * zero as the byte count if anything failed.
 */
using System;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

using Codice;
using Codice.CM.Common;
using Codice.Client.BaseCommands;

using DatalayerFs.Utils;
using DatalayerFs.Serializers.Names;

using Codice.LogWrapper;

namespace DatalayerFs.Serializers
{
    [StructLayout(LayoutKind.Sequential, Pack=1)]
    internal struct AccessTokenRow
    {
        internal const short VERSION = 1;

        [InlineArray(16)]
        public struct TokenIdInlineArray
        {
            public byte FixedElementField;
        }

        internal TokenIdInlineArray Id;
        internal int OwnerId;
        internal long Timestamp;
        internal long ExpirationTimestamp;
        internal long LastUseTimestamp;
        internal long DescriptionOffset;

        /// <summary>
        /// Pack=1 leaves no padding, so the offsets follow from the field sizes. Id takes 16,
        /// OwnerId 4, and each of the three timestamps 8, putting DescriptionOffset at 16 + 4 + 8 +
        /// 8 + 8 = 44 and the struct size at 44 + 8 = 52.
        /// </summary>
        internal const int DescriptionFieldOffset = 44;
        internal const int StructSize = 52;

        /// <summary>
        /// Sentinel row with a Guid.Empty id and -1 for both the owner and the description offset.
        /// </summary>
        internal static readonly AccessTokenRow Empty = new AccessTokenRow(
            System.Guid.Empty, -1, 0, 0, 0, -1);

        /// <summary>
        /// Compares only the Id bytes with the byte form of Guid.Empty, so a row counts as empty
        /// whatever its owner, timestamps or description offset.
        /// </summary>
        public static bool IsEmpty(ref AccessTokenRow token)
        {
            Span<byte> emptyGuid = stackalloc byte[16];
            System.Guid.Empty.TryWriteBytes(emptyGuid);

            unsafe
            {
                fixed (byte * pToken = &token.Id.FixedElementField)
                {
                    return emptyGuid.SequenceEqual(new ReadOnlySpan<byte>(pToken, 16));
                }
            }
        }

        public static Guid GetId(ref AccessTokenRow token)
        {
            unsafe
            {
                fixed(byte * pId = &token.Id.FixedElementField)
                {
                    return ReadGuid.FromRowField(pId);
                }
            }
        }

        public AccessTokenRow(
            System.Guid guid, int ownerId, long timestamp, long expirationTimestamp,
            long lastUseTimestamp, long descriptionOffset)
        {
            unsafe
            {
                fixed (byte * pId = &Id.FixedElementField)
                {
                    WriteGuid.ToRowField(guid, pId);
                }
            }
            OwnerId = ownerId;
            Timestamp = timestamp;
            ExpirationTimestamp = expirationTimestamp;
            LastUseTimestamp = lastUseTimestamp;
            DescriptionOffset = descriptionOffset;
        }
    }

    internal static partial class AccessTokenWriter
    {
        internal static unsafe void Write(
            Guid id,
            int ownerId,
            long timestamp,
            long expirationTimestamp,
            long lastUsedTimestamp,
            long descriptionOffset,
            IMemoryMappedStorageFile accessTokenFile)
        {
            long bytesToWrite = AccessTokenRow.StructSize;

            long blockOffset;
            byte * pRow = accessTokenFile.AcquireAppendPointer(bytesToWrite, out blockOffset);
            try
            {
                AccessTokenRow row = new AccessTokenRow();

                WriteGuid.ToRowField(id, &row.Id.FixedElementField);
                row.OwnerId = ownerId;
                row.Timestamp = timestamp;
                row.ExpirationTimestamp = expirationTimestamp;
                row.LastUseTimestamp = lastUsedTimestamp;
                row.DescriptionOffset = descriptionOffset;

                // The acquired pointer is the block base, so the row lands at blockOffset within
                // it and is copied in a single struct assignment.
                AccessTokenRow * pRealRow = (AccessTokenRow *)(pRow + blockOffset);
                *pRealRow = row;
            }
            catch
            {
                // A failed write releases the pointer with a count of zero instead of StructSize.
                bytesToWrite = 0;
                throw;
            }
            finally
            {
                accessTokenFile.ReleaseAppendPointer(bytesToWrite);
            }
        }

        static readonly ILog mLog = LogManager.GetLogger("datalayerfs");
    }
}
