/*
 * Carries storage and egress byte totals together with signed deltas, and lets several updates be
 * combined. HasChanges looks only at the deltas, and Add sums each field of another update into
 * this one.
 */
using Codice.CM.Server.Usage;

namespace Codice.CM.Server.Cloud {
    public class UsageUpdate {
        public ulong StorageBytes;
        public long StorageBytesDelta;
        public ulong EgressBytes;
        public long EgressBytesDelta;

        /// <summary>
        /// Only the deltas count here: an update with totals of 500 and both deltas at 0 reports no
        /// changes.
        /// </summary>
        public bool HasChanges {
            get {
                return StorageBytesDelta != 0
                    || EgressBytesDelta != 0;
            }
        }

        public UsageUpdate(
            ulong storageBytes, long storageBytesDelta,
            ulong egressBytes, long egressBytesDelta) {
            StorageBytes = storageBytes;
            StorageBytesDelta = storageBytesDelta;
            EgressBytes = egressBytes;
            EgressBytesDelta = egressBytesDelta;
        }

        public UsageUpdate() {
            StorageBytes = 0;
            StorageBytesDelta = 0;
            EgressBytes = 0;
            EgressBytesDelta = 0;
        }

        /// <summary>
        /// Each field is summed separately. For example, storage deltas of 10 and -4 combine to 6,
        /// while the unsigned totals only grow.
        /// </summary>
        public void Add(UsageUpdate usageUpdate) {
            StorageBytes += usageUpdate.StorageBytes;
            StorageBytesDelta += usageUpdate.StorageBytesDelta;
            EgressBytes += usageUpdate.EgressBytes;
            EgressBytesDelta += usageUpdate.EgressBytesDelta;
        }
    }
}
