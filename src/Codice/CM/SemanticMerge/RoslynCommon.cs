/*
 * Helpers for Roslyn-based tree builders. They turn text spans into LocationSpan lines and
 * columns, collect diagnostics as Error entries, cut a container's header text and gather the
 * non-blank trivia around a node as trimmed strings.
 */
using System;
using System.Collections.Generic;

using Codice.Tree;

using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.Text;

namespace Codice.CM.SemanticMerge
{
    internal static class RoslynCommon
    {
        internal static LocationSpan GetLocationSpan(
            SyntaxTree tree, TextSpan nodeSpan)
        {
            try
            {
                // The length drops by one so the end points at the span's last character, not one
                // past it. E.g. start 10 with length 5 covers 10 to 14 and ends at 14. Empty spans
                // are kept as they are.
                TextSpan span = nodeSpan.IsEmpty ?
                    nodeSpan
                    : new TextSpan(nodeSpan.Start, nodeSpan.Length - 1);

                FileLinePositionSpan fileSpan =
                     tree.GetLineSpan(span);

                return new LocationSpan(
                    fileSpan.StartLinePosition.Line,
                    fileSpan.StartLinePosition.Character,
                    fileSpan.EndLinePosition.Line,
                    fileSpan.EndLinePosition.Character);
            }
            catch
            {
                // Any exception while mapping the span yields LocationSpan.Default.
                return LocationSpan.Default;
            }
        }

        internal static List<Error> GetFileErrors(
            SyntaxTree tree, SyntaxNode fileNode)
        {
            // Returns null, not an empty list, when the node carries no diagnostics.
            if (!fileNode.ContainsDiagnostics)
                return null;

            List<Error> errors = new List<Error>();

            // Every diagnostic of the tree is listed, with Roslyn's zero-based line and character
            // turned one-based, e.g. "(3,7): message".
            foreach (var diag in tree.GetDiagnostics())
            {
                FileLinePositionSpan location =
                    diag.Location.GetLineSpan();

                string info = string.Format(
                    "({0},{1}): {2}",
                    location.StartLinePosition.Line + 1,
                    location.StartLinePosition.Character + 1,
                    diag.GetMessage(null));

                errors.Add(new Error(info));
            }

            return errors;
        }

        internal static string GetHeaderFromContainerNode(SyntaxNode typeSyntax, int beginTokenStart)
        {
            // Takes the text from the start of the node's full span, leading trivia included, up
            // to but excluding beginTokenStart.
            string syntaxTree = typeSyntax.SyntaxTree.ToString();
            int fullSpanStart = typeSyntax.FullSpan.Start;
            return syntaxTree.Substring(fullSpanStart, beginTokenStart - fullSpanStart);
        }

        internal static List<string> GetLeadingComments(SyntaxNode node)
        {
            if (!node.HasLeadingTrivia)
                return null;

            return GetComments(node.GetLeadingTrivia());
        }

        internal static List<string> GetTrailingComments(SyntaxNode node)
        {
            if (!node.HasTrailingTrivia)
                return null;

            return GetComments(node.GetTrailingTrivia());
        }

        internal static string GetCleanTrivia(string triviaText)
        {
            // Removes only "\r\n" pairs and then trims, so whitespace-only trivia becomes empty.
            return triviaText.Replace("\r\n", "").Trim();
        }

        /// <summary>
        /// Returns null when no trivia is non-blank. Every non-blank trivia is kept, not only
        /// comments.
        /// </summary>
        internal static List<string> GetComments(SyntaxTriviaList commonSyntaxTriviaList)
        {
            List<string> comments = null;
            SyntaxTriviaList.Enumerator enumerator = commonSyntaxTriviaList.GetEnumerator();
            while (enumerator.MoveNext())
            {
                SyntaxTrivia trivia = enumerator.Current;
                string cleanTrivia = GetCleanTrivia(trivia.ToFullString());

                if (cleanTrivia == string.Empty)
                    continue;

                if (comments == null)
                    comments = new List<string>();

                comments.Add(cleanTrivia);
            }

            return comments;
        }
    }
}
