/*
 * Lists the directions or results of a transfer: uploaded, downloaded or deleted.
 */
namespace Codice.CM.Common
{
    public enum TransferType
    {
        Uploaded,
        Downloaded,
        Deleted,
    }
}
