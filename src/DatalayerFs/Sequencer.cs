/*
 * Writes initial id files and chooses which ISequences implementation backs the datalayer.
 */
using Codice.CM.Common;
using Codice.CM.Common.Serialization;
using Codice.CM.Server;

namespace DatalayerFs
{
    public class Sequencer
    {
        /// <summary>
        /// Writes the id through a reset writer and commits it; any exception rolls the reset back
        /// and is rethrown.
        /// </summary>
        public static void InitIdFile(int id, LockedStorageFile file)
        {
            PlasticBinaryWriter writer = file.AcquireBinaryWriterForReset();

            try
            {
                writer.WriteInt32(id);
                file.CommitForReset(writer, false);
            }
            catch
            {
                file.RollbackForReset(writer);
                throw;
            }
        }

        internal static ISequences Build(StorageFiles storageFiles)
        {
            return new Sequences(storageFiles);
        }

        /// <summary>
        /// Returns MultiInstanceSequences, which reads the id file on every counter update apart
        /// from buffered object ids, instead of the in-memory Sequences.
        /// </summary>
        internal static ISequences BuildForMultiInstance(StorageFiles storageFiles)
        {
            return new MultiInstanceSequences(storageFiles);
        }
    }
}
