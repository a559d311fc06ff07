/*
 * Defines a byte-sized repository state enum and a row pairing a timestamp and count with a
 * repository id.
 */
using Codice.CM.Common;

namespace DatalayerFs.Serializers
{
    public enum RepositoryState : byte
    {
        Available,
        Deleted,
        Moved,
        MovedDeletedParent
    }

    public struct RepositoryWritingActivityRow
    {
        /// <summary>
        /// A constant, so it takes no space in each row instance.
        /// </summary>
        internal const short VERSION = 1;

        public long Timestamp;
        public uint Count;
        public RepId RepId;
    }
}
