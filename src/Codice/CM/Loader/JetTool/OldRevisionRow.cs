using System.Runtime.InteropServices;

namespace Codice.CM.Loader.JetTool
{
    /// <summary>
    /// A revision row as the revisions data file stored it before the row gained its trailing
    /// Int32: 57 bytes on disk, read byte for byte by RevisionRowUpdater.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    internal unsafe struct OldRevisionRow
    {
        internal int Id;
        internal fixed byte Guid[16];
        internal int ItemId;
        internal int ParentId;
        internal int ChangesetId;
        internal byte Type;
        internal long Size;
        internal fixed byte Hash[16];
    }
}
