/*
 * Declares asynchronous contracts for downloading and uploading a metadata bundle file path, each
 * cancellable through a CancellationToken.
 */
using System.Threading;
using System.Threading.Tasks;

namespace DatalayerFs.OrganizationMoving
{
    public interface IDownloadMetadataBundle
    {
        Task DownloadAsync(
            string destinationFilePath, CancellationToken cancellationToken);
    }

    public interface IUploadMetadataBundle
    {
        Task<UploadResult> UploadAsync(
            string bundlePath, CancellationToken cancellationToken);
    }
}
