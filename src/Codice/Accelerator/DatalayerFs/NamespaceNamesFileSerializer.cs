namespace Codice.Accelerator.DatalayerFs
{
    /// <summary>
    /// The namespace names file of an organization: version 1.
    /// </summary>
    internal static class NamespaceNamesFileSerializer
    {
        internal const short kFileSerializerType = 1;
    }
}
