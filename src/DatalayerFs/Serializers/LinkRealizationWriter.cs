namespace DatalayerFs.Serializers
{
    /// <summary>
    /// Appends LinkRealizationRow rows to a link realizations data file.
    /// </summary>
    internal static class LinkRealizationWriter
    {
        internal static void Write(ref LinkRealizationRow row, IMemoryMappedStorageFile file)
        {
            RowFile<LinkRealizationRow>.Append(ref row, file);
        }
    }
}
