/*
 * Hands out the blob store of the filesystem data layer returned by Datalayer.Fs().
 */
namespace Codice.Accelerator.Data
{
    public static class BlobStoreFactory
    {
        public static IBlobStore Get()
        {
            return Datalayer.Fs().GetBlobStore();
        }
    }
}
