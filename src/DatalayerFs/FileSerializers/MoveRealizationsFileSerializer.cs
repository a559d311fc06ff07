namespace DatalayerFs
{
    /// <summary>
    /// The move realizations file: version 1.
    /// </summary>
    internal static class MoveRealizationsFileSerializer
    {
        internal const short kFileSerializerType = 1;
    }
}
