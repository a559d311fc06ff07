/*
 * Copies each trigger row with a non-negative Id, read sequentially from the source, into the
 * destination. The append is committed only after all rows are written and is rolled back on any
 * failure. Unlike the other cleaners, it does not consult a referenced-objects cache.
 */
using Reader = Codice.CM.Common.Serialization.PlasticBinaryReader;
using Writer = Codice.CM.Common.Serialization.PlasticBinaryWriter;
using DatalayerFs.Serializers;

namespace DatalayerFs.Serializers.Cleaning
{
    public static class TriggerCleaner
    {
        public static void CleanTriggersFile(
            LockedStorageFile srcTriggers,
            LockedStorageFile dstTriggers)
        {
            long acquiredSourceLength;
            Reader reader = srcTriggers.AcquireBinaryReader(out acquiredSourceLength);
            Writer writer = dstTriggers.AcquireBinaryWriterForAppend();

            try
            {
                // A single row value is reused and overwritten by each read.
                TriggerRow source = new TriggerRow();
                while (reader.Position < acquiredSourceLength)
                {
                    TriggerReader.ReadRow(ref source, reader);

                    if (source.Id < 0)
                        continue;

                    TriggerWriter.WriteSingle(source, writer);
                }

                // Commit happens once, after the loop, so a partial copy never stays in the
                // destination.
                dstTriggers.CommitForAppend(writer);
            }
            catch
            {
                dstTriggers.RollbackForAppend(writer);
                throw;
            }
            finally
            {
                srcTriggers.ReleaseReader(reader);
            }
        }
    }
}
