using System.Runtime.InteropServices;

namespace Codice.Accelerator.DatalayerFs.Serializers
{
    /// <summary>
    /// One namespace of an organization's namespaces file. The name is in the namespace names
    /// file, at NameOffset.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    internal struct NamespaceRow
    {
        internal uint Id;
        internal long NameOffset;

        internal NamespaceRow(uint id, long nameOffset)
        {
            Id = id;
            NameOffset = nameOffset;
        }
    }
}
