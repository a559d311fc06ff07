/*
 * Appends serialized Xlink values to a file through one append writer shared across calls. The
 * writer is acquired lazily on the first Write, and each Write returns the position where that
 * Xlink starts. Commit or Rollback then ends the batch, and both do nothing if Write was never
 * called.
 */
using Codice.CM.Common.Serialization;
using Codice.CM.Common.Tree;

using SerializedObjectManagerRW = Codice.CM.Common.Serialization.SerializedObjectManager;

namespace DatalayerFs.Serializers.Tree
{
    internal class XlinkWriter
    {
        internal static XlinkWriter Build(LockedStorageFile file)
        {
            XlinkWriter result = new XlinkWriter();

            result.mFile = file;
            return result;
        }

        private XlinkWriter()
        {
        }

        internal int Write(Xlink xlink)
        {
            if (mWriter == null)
                mWriter = mFile.AcquireBinaryWriterForAppend();

            // The start position is narrowed to int before it is returned.
            int currentPosition = (int)mWriter.Position;
            SerializedObjectManagerRW.SerializeXlink(xlink, mWriter);

            return currentPosition;
        }

        internal void Rollback()
        {
            if (mWriter == null)
                return;

            mFile.RollbackForAppend(mWriter);
        }

        internal void Commit()
        {
            if (mWriter == null)
                return;

            mFile.CommitForAppend(mWriter);
        }

        LockedStorageFile mFile;
        PlasticBinaryWriter mWriter;
    }
}
