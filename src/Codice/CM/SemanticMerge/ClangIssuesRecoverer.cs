using System;
using System.Collections.Generic;
using System.Text;
using System.Text.RegularExpressions;

using Codice.Tree;

namespace Codice.CM.SemanticMerge
{
    internal class ClangIssuesRecoverer
    {
        internal string ProtectPreprocessorDirective(string code) {
            string pattern = GetPreprocessorDirectivePattern();
            // Replace calls the evaluator once per match, left to right, so
            // mPreprocessorDirectives is filled in source order.
            Regex regex = new Regex(pattern);
            MatchEvaluator evaluator = new MatchEvaluator(match => {
                return DisablePreprocessorDirective(match);
            });
            return regex.Replace(code, evaluator);
        }

        internal string ProtectCode(string code)
        {
            return ProtectCodeAgainstMemsetSizeofIssue(code);
        }

        internal TreeNode RestoreOriginalTree(TreeNode tree)
        {
            // The tree holds a node for the define only when the define was prepended.
            if (!IsProtectionActivated(ClangIssues.MemsetPlusUnknownSizeof))
                return tree;

            return RemoveDefineMemsetDirective(tree);
        }

        internal string RestoreOriginalText(string text)
        {
            return RestorePreprocessorDirective(text);
        }

        internal bool HasProtectedCode()
        {
            return IsProtectionActivated(ClangIssues.MemsetPlusUnknownSizeof);
        }

        internal bool NeedsToRewriteCode()
        {
            return IsProtectionActivated(ClangIssues.PreprocessorDirective);
        }

        string RestorePreprocessorDirective(string text)
        {
            if (!IsProtectionActivated(ClangIssues.PreprocessorDirective))
                return text;

            StringBuilder builder = new StringBuilder(text);
            EnablePreprocessorDirective(builder);
            return builder.ToString();
        }

        string ProtectCodeAgainstMemsetSizeofIssue(string code)
        {
            const string memsetDirective = "#define memset *2\n";

            // Both words only need to appear as substrings somewhere in the code; they are not
            // matched as tokens.
            if ((code.IndexOf("memset") == -1) || (code.IndexOf("sizeof") == -1))
                return code;

            mProtectionAgainst |= ClangIssues.MemsetPlusUnknownSizeof;

            // Recorded positions refer to the text before the prefix. Moving them by the prefix
            // length keeps them valid for the returned text.
            foreach (Line line in mPreprocessorDirectives)
                line.Start += memsetDirective.Length;

            return memsetDirective + code;
         }

        /// <summary>
        /// Takes the root's first child to be the prepended define. The define fills the first
        /// line, so every remaining node, root included, is moved up one line.
        /// </summary>
        TreeNode RemoveDefineMemsetDirective(TreeNode tree)
        {
            TreeNode memsetDefinition = tree.Children[0];
            tree.RemoveChild(memsetDefinition);

            // An explicit stack walks the tree depth-first without recursion.
            var nodeList = new Stack<TreeNode>();
            nodeList.Push(tree);

            while (nodeList.Count > 0)
            {
                TreeNode node = nodeList.Pop();
                node.Declaration.LocationSpan.SubstractLine(1);

                if (!node.HasChildren) continue;
                foreach (TreeNode childNode in node.Children)
                    nodeList.Push(childNode);
            }

            return tree;
        }

        string DisablePreprocessorDirective(Match match)
        {
            // match.Value starts with '#', so this is everything after it, including any spaces or
            // tabs. E.g. "#ifdef" at index 10 records Line(11, 5) and becomes "#fedfi".
            string directiveReverse = match.Value.Substring(1);
            int start = match.Index + 1;
            int end = start + directiveReverse.Length;

            mPreprocessorDirectives.Add(new Line(start, end - start));
            mProtectionAgainst |= ClangIssues.PreprocessorDirective;

            char character = match.Value[0];
            // Only the part after '#' is reversed and the length does not change, so later
            // recorded positions stay valid.
            return character + Reverse(directiveReverse);
        }

        void EnablePreprocessorDirective(StringBuilder code)
        {
            // Reversing the same stretch a second time restores it. The length does not change, so
            // the positions of later entries do not shift.
            foreach (Line line in mPreprocessorDirectives) {
                string directiveReversed = code.ToString(line.Start, line.Length);
                code.Replace(directiveReversed, Reverse(directiveReversed), line.Start, line.Length);
            }
        }

        string Reverse(string s)
        {
            char[] charArray = s.ToCharArray();
            Array.Reverse(charArray);
            return new string(charArray);
        }

        string GetPreprocessorDirectivePattern()
        {
            // The alternatives are tried in order, so "ifdef" and "ifndef" are listed before "if"
            // to match in full. The first argument, "[ \t]*", lets spaces or tabs follow the '#'.
            string pattern = "#{0}{1}|#{0}{2}|#{0}{3}|#{0}{4}|#{0}{5}|#{0}{6}|#{0}{7}";
            string[] directives = new string[] { "[ \t]*", "pragma", "ifdef", "ifndef", "if", "else", "elif", "endif" };
            return string.Format(pattern, directives);
        }

        bool IsProtectionActivated(ClangIssues type)
        {
            // True only when every bit of type is set.
            return (mProtectionAgainst & type) == type;
        }

        ClangIssues mProtectionAgainst;

        List<Line> mPreprocessorDirectives = new List<Line>();

        [Flags]
        internal enum ClangIssues
        {
            None                     = 0,
            MemsetPlusUnknownSizeof  = 1 << 0,
            PreprocessorDirective    = 1 << 1
        }

        /// <summary>
        /// Start is mutable so that ProtectCodeAgainstMemsetSizeofIssue can shift it.
        /// </summary>
        private class Line {
            internal int Start;
            internal int Length;
            internal Line(int start, int length)
            {
                Start = start;
                Length = length;
            }
        }
    }
}
