using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

using Codice.Tree;

using ClangSharp.Interop;

namespace Codice.CM.SemanticMerge
{
    /// <summary>
    /// Parses C with libclang (through ClangSharp). Namespaces, structs, unions and linkage
    /// blocks are containers; functions, variables, typedefs, enums and macros are leaves. Only
    /// the declarations of the file itself are kept, not those of the headers it includes.
    /// </summary>
    public class CParserSyntaxTreeBuilder : IParser
    {
        public TreeNode Parse(string fileName, string content)
        {
            content = content ?? string.Empty;
            string sourceFile = Path.Combine(
                Path.GetTempPath(), Guid.NewGuid().ToString("N") + GetExtension(fileName));

            File.WriteAllText(sourceFile, content, new UTF8Encoding(false));

            CXIndex index = CXIndex.Create(false, false);
            try
            {
                CXTranslationUnit unit;
                CXErrorCode error = CXTranslationUnit.TryParse(
                    index,
                    sourceFile,
                    new string[] { "-fsyntax-only" },
                    Array.Empty<CXUnsavedFile>(),
                    CXTranslationUnit_Flags.CXTranslationUnit_DetailedPreprocessingRecord |
                    CXTranslationUnit_Flags.CXTranslationUnit_KeepGoing,
                    out unit);

                if (error != CXErrorCode.CXError_Success)
                    throw new InvalidOperationException(string.Format(
                        "libclang couldn't parse '{0}': {1}", fileName, error));

                try
                {
                    List<SpanNode> declarations = new List<SpanNode>();
                    AddChildren(declarations, unit.Cursor, content.Length);

                    return new SpanTreeBuilder(content).Build(
                        fileName, declarations, GetErrors(unit));
                }
                finally
                {
                    unit.Dispose();
                }
            }
            finally
            {
                index.Dispose();
                File.Delete(sourceFile);
            }
        }

        static void AddChildren(List<SpanNode> declarations, CXCursor parent, int contentLength)
        {
            List<CXCursor> children = new List<CXCursor>();

            unsafe
            {
                parent.VisitChildren(
                    (cursor, p, data) =>
                    {
                        children.Add(cursor);
                        return CXChildVisitResult.CXChildVisit_Continue;
                    },
                    default(CXClientData));
            }

            foreach (CXCursor child in children)
            {
                if (!child.Location.IsFromMainFile)
                    continue;

                string kind = GetKind(child.kind);
                if (kind == null)
                    continue;

                uint start = GetOffset(child.Extent.Start);
                uint end = GetOffset(child.Extent.End);

                if (end > contentLength || end < start)
                    continue;

                SpanNode node = new SpanNode();
                node.Kind = kind;
                node.Identifier = child.Spelling.ToString();
                node.Start = (int)start;
                node.End = (int)end;
                node.IsContainer = IsContainer(child.kind);

                if (node.IsContainer)
                    AddChildren(node.Children, child, contentLength);

                declarations.Add(node);
            }
        }

        static uint GetOffset(CXSourceLocation location)
        {
            CXFile file;
            uint line, column, offset;
            location.GetFileLocation(out file, out line, out column, out offset);
            return offset;
        }

        static List<Error> GetErrors(CXTranslationUnit unit)
        {
            List<Error> result = null;

            for (uint i = 0; i < unit.NumDiagnostics; i++)
            {
                using (CXDiagnostic diagnostic = unit.GetDiagnostic(i))
                {
                    if (diagnostic.Severity < CXDiagnosticSeverity.CXDiagnostic_Error)
                        continue;

                    CXFile file;
                    uint line, column, offset;
                    diagnostic.Location.GetFileLocation(out file, out line, out column, out offset);

                    if (result == null)
                        result = new List<Error>();

                    result.Add(new Error(string.Format(
                        "({0},{1}): {2}", line, column, diagnostic.Spelling.ToString())));
                }
            }

            return result;
        }

        static bool IsContainer(CXCursorKind kind)
        {
            return kind == CXCursorKind.CXCursor_Namespace
                || kind == CXCursorKind.CXCursor_StructDecl
                || kind == CXCursorKind.CXCursor_UnionDecl
                || kind == CXCursorKind.CXCursor_ClassDecl
                || kind == CXCursorKind.CXCursor_LinkageSpec;
        }

        static string GetKind(CXCursorKind kind)
        {
            switch (kind)
            {
                case CXCursorKind.CXCursor_Namespace: return "namespace";
                case CXCursorKind.CXCursor_StructDecl: return "struct";
                case CXCursorKind.CXCursor_UnionDecl: return "union";
                case CXCursorKind.CXCursor_ClassDecl: return "class";
                case CXCursorKind.CXCursor_LinkageSpec: return "linkage";
                case CXCursorKind.CXCursor_EnumDecl: return "enum";
                case CXCursorKind.CXCursor_FunctionDecl: return "function";
                case CXCursorKind.CXCursor_CXXMethod: return "method";
                case CXCursorKind.CXCursor_Constructor: return "constructor";
                case CXCursorKind.CXCursor_Destructor: return "destructor";
                case CXCursorKind.CXCursor_VarDecl: return "variable";
                case CXCursorKind.CXCursor_FieldDecl: return "field";
                case CXCursorKind.CXCursor_TypedefDecl: return "typedef";
                case CXCursorKind.CXCursor_MacroDefinition: return "macro";
                case CXCursorKind.CXCursor_InclusionDirective: return "include";
                default: return null;
            }
        }

        static string GetExtension(string fileName)
        {
            string extension = Path.GetExtension(fileName ?? string.Empty);
            return string.IsNullOrEmpty(extension) ? ".c" : extension;
        }
    }
}
