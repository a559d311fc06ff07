/*
 * Declares a callback that reports counts of uploaded bytes.
 */
namespace DatalayerFs.Backup
{
    public interface IBackupUploadNotifier
    {
        void BytesUploaded(long bytes);
    }
}
