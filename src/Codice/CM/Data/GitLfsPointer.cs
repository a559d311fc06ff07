/*
 * Pairs a Git LFS object hash with its size. Null marks absence with an empty hash and size -1.
 */
using Codice.CM.Common;

namespace Codice.CM.Data
{
    internal readonly struct GitLfsPointer
    {
        internal readonly HashInfo Oid;
        internal readonly long Size;

        internal GitLfsPointer(HashInfo oid, long size)
        {
            Oid = oid;
            Size = size;
        }

        internal static readonly GitLfsPointer Null =
            new GitLfsPointer(HashInfo.Empty, -1);
    }
}
