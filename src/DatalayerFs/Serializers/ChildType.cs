namespace DatalayerFs.Serializers
{
    /// <summary>
    /// What a ChildItemRow points to: a file or directory revision, or an xlink.
    /// </summary>
    internal enum ChildType : byte
    {
        File = 0,
        Directory = 1,
        Xlink = 2
    }
}
