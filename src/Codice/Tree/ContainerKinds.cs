using System.Collections.Generic;

using ClangSharp.Interop;

namespace Codice.Tree
{
    /// <summary>
    /// The libclang cursor kinds the C parser reads as containers: their children are
    /// declarations of their own.
    /// </summary>
    public static class ContainerKinds
    {
        public static bool Contains(CXCursorKind kind)
        {
            return mKinds.Contains(kind);
        }

        static readonly HashSet<CXCursorKind> mKinds = new HashSet<CXCursorKind>
        {
            CXCursorKind.CXCursor_Namespace,
            CXCursorKind.CXCursor_StructDecl,
            CXCursorKind.CXCursor_UnionDecl,
            CXCursorKind.CXCursor_ClassDecl,
            CXCursorKind.CXCursor_LinkageSpec
        };
    }
}
