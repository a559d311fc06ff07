/*
 * Hands out the blob query of the filesystem data layer returned by Datalayer.Fs().
 */
namespace Codice.Accelerator.Data
{
    public static class BlobQueryFactory
    {
        public static IBlobQuery Get()
        {
            return Datalayer.Fs().GetBlobQuery();
        }
    }
}
