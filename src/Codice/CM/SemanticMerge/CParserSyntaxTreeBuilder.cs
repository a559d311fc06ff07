/*
 * Turns C source into the shared span tree using libclang. The content is written to a temporary
 * file and parsed syntax-only, and the main file's cursors are walked into Node records that hold
 * offsets and line spans. The nodes are then widened over a trailing semicolon, given their
 * comments, and converted to SpanNodes. Conditional directive lines read from the text are mixed
 * in, and the result is built into a TreeNode whose conditional blocks are made containers. Errors
 * reported for the main file become the tree's errors, and the wrapper, the index and the
 * temporary file are released in finally blocks.
 */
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
    /// blocks are containers (ContainerKinds); functions, variables, typedefs, enums and macros
    /// are leaves. Only the declarations of the file itself are kept, not those of the headers
    /// it includes. Comments on the line a declaration starts or ends on go with it.
    /// </summary>
    public class CParserSyntaxTreeBuilder : IParser
    {
        public TreeNode Parse(string fileName, string content)
        {
            // Null content is treated as empty, so the length checks and line scans below always
            // have a string to work on.
            content = content ?? string.Empty;
            // A fresh GUID name gives each parse its own file. The extension of fileName is kept
            // because clang chooses the language from it.
            string sourceFile = Path.Combine(
                Path.GetTempPath(), Guid.NewGuid().ToString("N") + GetExtension(fileName));

            File.WriteAllText(sourceFile, content, new UTF8Encoding(false));

            // The two false arguments mean declarations from precompiled headers are not excluded
            // and diagnostics are not printed.
            CXIndex index = CXIndex.Create(false, false);
            try
            {
                CXTranslationUnit unit;
                // -fsyntax-only stops after checking the code. DetailedPreprocessingRecord makes
                // macro definitions and inclusion directives appear as cursors, and KeepGoing lets
                // parsing go on after fatal errors such as a header that isn't found.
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

                // The ClangSharp wrapper supplies AsciiSource and GetComments, which are used
                // below.
                ClangSharp.TranslationUnit translationUnit =
                    ClangSharp.TranslationUnit.GetOrCreate(unit);

                try
                {
                    List<Node> nodes = new List<Node>();
                    List<Node> allNodes = new List<Node>();
                    // nodes keeps only the top level, with children nested inside their parents.
                    // allNodes lists every kept node at any depth in one flat list, so the
                    // semicolon and comment steps also reach nested declarations.
                    AddChildren(nodes, allNodes, unit.Cursor, content.Length);
                    ExtendOverSemicolons(allNodes, translationUnit);

                    new CommentAttacher(allNodes).Attach(translationUnit.GetComments());

                    List<SpanNode> declarations = ToSpanNodes(nodes);
                    // Directives have no cursors, so they can only be added once the declarations
                    // are SpanNodes.
                    AddConditionalDirectives(declarations, content);

                    TreeNode result = new SpanTreeBuilder(content).Build(
                        fileName, declarations, GetErrors(unit));

                    new ConditionalDirectiveConverter().ConvertToContainerDeclaration(result);
                    return result;
                }
                finally
                {
                    translationUnit.Dispose();
                }
            }
            finally
            {
                index.Dispose();
                File.Delete(sourceFile);
            }
        }

        /// <summary>
        /// First gathers the direct children of parent, then walks them. A child is dropped when it
        /// comes from another file, when GetKind doesn't name its kind, or when its extent runs
        /// past the content or ends before it starts. Container kinds are descended into with their
        /// own Children list, and every kept node is also added to allNodes, children before their
        /// parent.
        /// </summary>
        static void AddChildren(
            List<Node> nodes, List<Node> allNodes, CXCursor parent, int contentLength)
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
                // This leaves out declarations that come from included headers.
                if (!child.Location.IsFromMainFile)
                    continue;

                if (GetKind(child.kind) == null)
                    continue;

                uint startLine, startColumn, endLine, endColumn;
                uint start = GetOffset(child.Extent.Start, out startLine, out startColumn);
                uint end = GetOffset(child.Extent.End, out endLine, out endColumn);

                // An extent that ends past the content or before its start can't be used as a span
                // of content, so the cursor is skipped.
                if (end > contentLength || end < start)
                    continue;

                Node node = new Node();
                node.CursorKind = child.kind;
                node.Identifier = child.Spelling.ToString();
                node.Start = (int)start;
                node.End = (int)end;
                node.LocationSpan = new LocationSpan(
                    (int)startLine - 1, (int)startColumn - 1, (int)endLine - 1, (int)endColumn - 1);

                // Only container kinds are descended into. The cursors inside a function or
                // variable are never visited.
                if (ContainerKinds.Contains(child.kind))
                    AddChildren(node.Children, allNodes, child, contentLength);

                nodes.Add(node);
                allNodes.Add(node);
            }
        }

        /// <summary>
        /// libclang leaves the ';' that ends a declaration out of its extent: it is taken in when
        /// only spaces or tabs stand between them.
        /// </summary>
        static void ExtendOverSemicolons(
            List<Node> nodes, ClangSharp.TranslationUnit translationUnit)
        {
            // libclang offsets are used as indexes into AsciiSource. Example: for "int x = 1 ;"
            // with End at 9, just after "1", the space is skipped and End becomes 11, past the
            // ';'. A newline before the ';' stops the scan and leaves End unchanged.
            string source = translationUnit.AsciiSource;

            foreach (Node node in nodes)
            {
                int index = node.End;

                while (index < source.Length && (source[index] == ' ' || source[index] == '\t'))
                    index++;

                if (index >= source.Length || source[index] != ';')
                    continue;

                node.End = index + 1;
            }
        }

        /// <summary>
        /// libclang gives no cursor for #if, #ifdef, #ifndef, #elif, #else and #endif: their
        /// lines are read from the source and placed among the declarations around them, so
        /// ConditionalDirectiveConverter can turn each block into a container. A directive inside
        /// a function or variable stays part of its text.
        /// </summary>
        static void AddConditionalDirectives(List<SpanNode> declarations, string content)
        {
            // Walks the content one '\n'-ended line at a time. The last line needs no newline,
            // because lineEnd then falls back to content.Length.
            int lineStart = 0;

            while (lineStart < content.Length)
            {
                int lineEnd = content.IndexOf('\n', lineStart);
                if (lineEnd == -1)
                    lineEnd = content.Length;

                SpanNode directive = ReadConditionalDirective(content, lineStart, lineEnd);
                if (directive != null)
                    AddDirective(declarations, directive);

                // After the last line, lineStart goes past content.Length and the loop ends.
                lineStart = lineEnd + 1;
            }
        }

        /// <summary>
        /// Returns a node only for a line whose first non-blank character is '#', followed by
        /// optional spaces or tabs and then a name listed in CONDITIONAL_DIRECTIVES. Any other
        /// line, such as "#include", gives null. Example: "  #  ifdef FOO\r" gives Kind "ifdef" and
        /// Identifier "#  ifdef FOO", with Start at the '#' and End before the '\r'.
        /// </summary>
        static SpanNode ReadConditionalDirective(string content, int lineStart, int lineEnd)
        {
            int index = lineStart;
            while (index < lineEnd && (content[index] == ' ' || content[index] == '\t'))
                index++;

            if (index >= lineEnd || content[index] != '#')
                return null;

            int start = index++;
            while (index < lineEnd && (content[index] == ' ' || content[index] == '\t'))
                index++;

            int nameStart = index;
            // The name stops at the first character that is not a letter, so "#if(X)" reads as
            // "if".
            while (index < lineEnd && char.IsLetter(content[index]))
                index++;

            string name = content.Substring(nameStart, index - nameStart);
            if (!CONDITIONAL_DIRECTIVES.Contains(name))
                return null;

            int end = lineEnd;
            // On a CRLF line the '\r' is left out of the span.
            if (end > start && content[end - 1] == '\r')
                end--;

            SpanNode result = new SpanNode();
            result.Kind = name;
            result.Identifier = content.Substring(start, end - start).Trim();
            result.Start = start;
            result.End = end;
            result.IsPreprocessorDirective = true;
            return result;
        }

        /// <summary>
        /// Places the directive in the first declaration whose span wholly holds it. Inside a
        /// container it goes down among that container's children. Inside a leaf it is added
        /// nowhere, so it stays part of the leaf's text. A directive held by no declaration at this
        /// level is appended to the end of this level's list.
        /// </summary>
        static void AddDirective(List<SpanNode> declarations, SpanNode directive)
        {
            foreach (SpanNode declaration in declarations)
            {
                if (directive.Start < declaration.Start || directive.End > declaration.End)
                    continue;

                if (declaration.IsContainer)
                    AddDirective(declaration.Children, directive);

                return;
            }

            declarations.Add(directive);
        }

        /// <summary>
        /// AddChildren has already dropped kinds that GetKind doesn't name, so Kind is never null
        /// here. IsContainer uses the same ContainerKinds test as the descent in AddChildren.
        /// </summary>
        static List<SpanNode> ToSpanNodes(List<Node> nodes)
        {
            List<SpanNode> result = new List<SpanNode>();

            foreach (Node node in nodes)
            {
                SpanNode spanNode = new SpanNode();
                spanNode.Kind = GetKind(node.CursorKind);
                spanNode.Identifier = node.Identifier;
                spanNode.Start = node.Start;
                spanNode.End = node.End;
                spanNode.IsContainer = ContainerKinds.Contains(node.CursorKind);
                spanNode.Children = ToSpanNodes(node.Children);
                result.Add(spanNode);
            }

            return result;
        }

        /// <summary>
        /// Returns the byte offset within the file and sets the 1-based line and column.
        /// </summary>
        static uint GetOffset(CXSourceLocation location, out uint line, out uint column)
        {
            CXFile file;
            uint offset;
            location.GetFileLocation(out file, out line, out column, out offset);
            return offset;
        }

        /// <summary>
        /// Returns null, not an empty list, when the main file has no error-level diagnostics.
        /// </summary>
        static List<Error> GetErrors(CXTranslationUnit unit)
        {
            List<Error> result = null;

            for (uint i = 0; i < unit.NumDiagnostics; i++)
            {
                using (CXDiagnostic diagnostic = unit.GetDiagnostic(i))
                {
                    // A lone file is parsed without its include paths: a header that isn't
                    // found (a fatal error) or an error inside one doesn't make the file wrong.
                    if (diagnostic.Severity != CXDiagnosticSeverity.CXDiagnostic_Error ||
                        !diagnostic.Location.IsFromMainFile)
                        continue;

                    CXFile file;
                    uint line, column, offset;
                    diagnostic.Location.GetFileLocation(out file, out line, out column, out offset);

                    if (result == null)
                        result = new List<Error>();

                    // The message has the form "(line,column): text", using libclang's 1-based
                    // numbers.
                    result.Add(new Error(string.Format(
                        "({0},{1}): {2}", line, column, diagnostic.Spelling.ToString())));
                }
            }

            return result;
        }

        /// <summary>
        /// null marks a cursor kind that doesn't become a declaration, and AddChildren skips those
        /// cursors.
        /// </summary>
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

        static readonly HashSet<string> CONDITIONAL_DIRECTIVES = new HashSet<string>
        {
            "if", "ifdef", "ifndef", "elif", "else", "endif"
        };

        /// <summary>
        /// A null fileName, or one with no extension, gives ".c", so clang parses the file as C.
        /// </summary>
        static string GetExtension(string fileName)
        {
            string extension = Path.GetExtension(fileName ?? string.Empty);
            return string.IsNullOrEmpty(extension) ? ".c" : extension;
        }
    }
}
