/*
 * Indexes the three trees by declaration Id and merges the root's own text. It then applies the
 * source's edit, delete or move of every base declaration to the destination tree, and finally
 * walks the source for declarations whose Ids the base lacks and inserts them. The destination
 * tree is changed in place and returned, with source nodes inserted into it as they are. Conflicts
 * are collected rather than thrown, and Merge never clears the list, so a reused instance keeps
 * earlier conflicts.
 */
using System.Collections.Generic;
using System.Text;

using Codice.Tree;

namespace Codice.CM.SemanticMerge
{
    /// <summary>
    /// Merges the source's changes into the destination tree, declaration by declaration. The
    /// trees must come from DifferencesCalculator runs base-to-source and base-to-destination, so
    /// that a declaration keeps the base's Id on every side. The destination's layout is kept:
    /// source modifications replace the destination text, source deletions remove, source moves
    /// take the declaration to its new parent and source additions go after the sibling they
    /// follow in the source. What both changed differently is a conflict, unless the text merge
    /// given puts both changes of one declaration together.
    /// </summary>
    internal class SemanticTreeMerger
    {
        /// <summary>
        /// The result is the merged text, or null for a conflict; without a delegate, every change
        /// the two sides made differently is a conflict.
        /// </summary>
        internal delegate string MergeText(string baseText, string srcText, string dstText);

        internal SemanticTreeMerger(CompareOptions compareOptions, MergeText mergeText)
        {
            mCompareOptions = compareOptions;
            mMergeText = mergeText;
        }

        internal List<Conflict> Conflicts
        {
            get { return mConflicts; }
        }

        /// <summary>
        /// Returns the destination tree with the source changes in it; check Conflicts after.
        /// </summary>
        internal TreeNode Merge(TreeNode baseTree, TreeNode srcTree, TreeNode dstTree)
        {
            // The indexes must be built first, because every later step looks declarations up by
            // Id in all three.
            mBase = Index(baseTree);
            mSrc = Index(srcTree);
            mDst = Index(dstTree);

            // The loop below skips the root, so the root's own header and footer are merged here.
            MergeOwnText(baseTree, srcTree, dstTree);

            foreach (KeyValuePair<int, Entry> baseEntry in mBase)
            {
                if (baseEntry.Value.Node == baseTree)
                    continue;

                ApplySrcChange(baseEntry.Value);
            }

            // Additions run after the base walk, so each new declaration is placed among siblings
            // that have already been moved or removed.
            ApplySrcAdditions(srcTree);

            return dstTree;
        }

        /// <summary>
        /// A container's text is its header, its children's texts in order and its footer; for
        /// example, class A {, two methods and } concatenate into the whole class.
        /// </summary>
        internal static string GetText(TreeNode node)
        {
            StringBuilder builder = new StringBuilder();
            AppendText(builder, node);
            return builder.ToString();
        }

        static void AppendText(StringBuilder builder, TreeNode node)
        {
            ContainerDeclaration container = node.Declaration as ContainerDeclaration;

            if (container == null)
            {
                builder.Append(node.Declaration.Text);
                return;
            }

            builder.Append(container.Header);

            foreach (TreeNode child in node.Children)
                AppendText(builder, child);

            builder.Append(container.Footer);
        }

        void ApplySrcChange(Entry baseEntry)
        {
            int id = baseEntry.Node.Declaration.Id;

            Entry srcEntry;
            Entry dstEntry;
            mSrc.TryGetValue(id, out srcEntry);
            mDst.TryGetValue(id, out dstEntry);

            if (srcEntry == null)
            {
                ApplySrcDelete(baseEntry, dstEntry);
                return;
            }

            if (dstEntry == null)
            {
                // The destination deleted it. A source edit makes a ChangeDelete conflict, unless
                // its parent is gone from the destination too; a declaration the source didn't
                // edit stays deleted.
                if (!SameText(GetText(baseEntry.Node), GetText(srcEntry.Node)) &&
                    !IsInsideDstDeleted(baseEntry))
                    AddConflict(Conflict.ConflictType.ChangeDelete, baseEntry, srcEntry, null);
                return;
            }

            // Both sides kept it: its own text is merged first, and then a source move is applied.
            MergeOwnText(baseEntry.Node, srcEntry.Node, dstEntry.Node);
            ApplySrcMove(baseEntry, srcEntry, dstEntry);
        }

        void ApplySrcDelete(Entry baseEntry, Entry dstEntry)
        {
            if (dstEntry == null)
                return;

            // The destination edited what the source deleted, so the destination's version stays
            // and a DeleteChange conflict is recorded; a declaration the destination didn't edit
            // is removed.
            if (!SameText(GetText(baseEntry.Node), GetText(dstEntry.Node)))
            {
                AddConflict(Conflict.ConflictType.DeleteChange, baseEntry, null, dstEntry);
                return;
            }

            if (dstEntry.Parent != null)
                dstEntry.Parent.RemoveChild(dstEntry.Node);
        }

        /// <summary>
        /// A declaration inside a container the destination deleted is reported with the
        /// container only.
        /// </summary>
        bool IsInsideDstDeleted(Entry baseEntry)
        {
            return baseEntry.Parent != null && !mDst.ContainsKey(baseEntry.Parent.Declaration.Id);
        }

        /// <summary>
        /// A leaf's text, or a container's header and footer: the source's change is taken when
        /// the destination kept the base's, and the text merge decides when both changed.
        /// </summary>
        void MergeOwnText(TreeNode baseNode, TreeNode srcNode, TreeNode dstNode)
        {
            ContainerDeclaration baseContainer = baseNode.Declaration as ContainerDeclaration;
            ContainerDeclaration srcContainer = srcNode.Declaration as ContainerDeclaration;
            ContainerDeclaration dstContainer = dstNode.Declaration as ContainerDeclaration;

            // When all three are containers, header and footer are merged separately, because the
            // children are merged through their own entries; Text is then reset to header plus
            // footer.
            if (baseContainer != null && srcContainer != null && dstContainer != null)
            {
                string header = Merge3(baseContainer.Header, srcContainer.Header, dstContainer.Header);
                string footer = Merge3(baseContainer.Footer, srcContainer.Footer, dstContainer.Footer);

                if (header == null || footer == null)
                {
                    AddConflict(Conflict.ConflictType.ChangeChange, baseNode, srcNode, dstNode);
                    return;
                }

                dstContainer.Header = header;
                dstContainer.Footer = footer;
                dstContainer.Text = header + footer;
                return;
            }

            // Otherwise the full texts, children included, are merged. A destination container
            // keeps its own text, though, and the result only decides whether there is a conflict.
            string text = Merge3(GetText(baseNode), GetText(srcNode), GetText(dstNode));

            if (text == null)
            {
                AddConflict(Conflict.ConflictType.ChangeChange, baseNode, srcNode, dstNode);
                return;
            }

            if (dstContainer == null)
                dstNode.Declaration.Text = text;
        }

        /// <summary>
        /// The blank lines and indentation before a declaration change when its neighbours
        /// move, so they are merged apart from the declaration itself; the destination's win
        /// unless only the source changed them.
        /// </summary>
        string Merge3(string baseText, string srcText, string dstText)
        {
            // Example: the source only removes a line break before void F() {}, and the
            // destination only adds a call to its body. The rest then comes from the destination
            // and the lead from the source, so the result has the call with the source's spacing.
            string baseLead, srcLead, dstLead;
            string baseRest = SplitLeadingSpaces(baseText, out baseLead);
            string srcRest = SplitLeadingSpaces(srcText, out srcLead);
            string dstRest = SplitLeadingSpaces(dstText, out dstLead);

            string rest = Merge3Core(baseRest, srcRest, dstRest, true);
            if (rest == null)
                return null;

            // A conflict in the leading spaces is never reported; the destination's spaces are
            // kept instead.
            string lead = Merge3Core(baseLead, srcLead, dstLead, false) ?? dstLead;
            return lead + rest;
        }

        string Merge3Core(string baseText, string srcText, string dstText, bool useTextMerge)
        {
            // The checks run in this order: a source equal to the base yields the destination,
            // then a destination equal to the base or to the source yields the source. Leading
            // whitespace is ignored in these comparisons.
            if (SameText(srcText, baseText))
                return dstText;

            if (SameText(dstText, baseText) || SameText(srcText, dstText))
                return srcText;

            // The text merge only runs for the part after the leading spaces.
            if (!useTextMerge || mMergeText == null)
                return null;

            return mMergeText(baseText, srcText, dstText);
        }

        static string SplitLeadingSpaces(string text, out string lead)
        {
            // Null counts as empty. For example, two spaces, a newline and int x; split into that
            // whitespace as the lead and int x; as the rest.
            text = text ?? string.Empty;

            int i = 0;
            while (i < text.Length && char.IsWhiteSpace(text[i]))
                i++;

            lead = text.Substring(0, i);
            return text.Substring(i);
        }

        void ApplySrcMove(Entry baseEntry, Entry srcEntry, Entry dstEntry)
        {
            int baseParent = GetId(baseEntry.Parent);
            int srcParent = GetId(srcEntry.Parent);
            int dstParent = GetId(dstEntry.Parent);

            // When the source kept the base parent, any move the destination made stays in place.
            if (srcParent == baseParent)
                return;

            // Both sides moved it to different parents, so a MoveMove conflict is recorded and the
            // destination's placement stays.
            if (dstParent != baseParent && dstParent != srcParent)
            {
                AddConflict(Conflict.ConflictType.MoveMove, baseEntry, srcEntry, dstEntry);
                return;
            }

            if (dstParent == srcParent)
                return;

            Entry targetParent;
            if (!mDst.TryGetValue(srcParent, out targetParent))
            {
                // The new parent is an addition of the source: the declaration goes with it.
                dstEntry.Parent.RemoveChild(dstEntry.Node);
                return;
            }

            dstEntry.Parent.RemoveChild(dstEntry.Node);
            Insert(targetParent.Node, srcEntry, dstEntry.Node);
            // Entry.Parent is updated so that a later delete or move of this declaration acts on
            // its new parent.
            dstEntry.Parent = targetParent.Node;

            TakeLeadingSpaces(dstEntry.Node, srcEntry.Node);
        }

        /// <summary>
        /// A moved declaration takes the spacing before it from the side that moved it, as that
        /// spacing goes with its new neighbours.
        /// </summary>
        static void TakeLeadingSpaces(TreeNode dstNode, TreeNode srcNode)
        {
            ContainerDeclaration dstContainer = dstNode.Declaration as ContainerDeclaration;
            ContainerDeclaration srcContainer = srcNode.Declaration as ContainerDeclaration;

            string srcLead;
            string dstLead;

            // The spacing is taken only when both are containers or both are leaves; for a
            // container, Text is kept as header plus footer.
            if (dstContainer != null && srcContainer != null)
            {
                SplitLeadingSpaces(srcContainer.Header, out srcLead);
                dstContainer.Header = srcLead + SplitLeadingSpaces(dstContainer.Header, out dstLead);
                dstContainer.Text = dstContainer.Header + dstContainer.Footer;
                return;
            }

            if (dstContainer != null || srcContainer != null)
                return;

            SplitLeadingSpaces(srcNode.Declaration.Text, out srcLead);
            dstNode.Declaration.Text =
                srcLead + SplitLeadingSpaces(dstNode.Declaration.Text, out dstLead);
        }

        void ApplySrcAdditions(TreeNode srcNode)
        {
            foreach (TreeNode child in srcNode.Children)
            {
                int id = child.Declaration.Id;

                // A declaration known to the base isn't added itself but may hold additions, so
                // the walk goes down into it; an added container is inserted whole and isn't
                // walked.
                if (mBase.ContainsKey(id))
                {
                    ApplySrcAdditions(child);
                    continue;
                }

                Entry dstParent;
                // When the destination no longer has the source parent, the addition has nowhere
                // to go and is skipped.
                if (!mDst.TryGetValue(srcNode.Declaration.Id, out dstParent))
                    continue;

                TreeNode sameAdded = FindSameAddedInDst(dstParent.Node, child);
                if (sameAdded != null)
                {
                    // Both sides added a declaration with the same name and kind, so it isn't
                    // added twice; if the texts differ, an AddAdd conflict with no base node is
                    // recorded.
                    if (!SameText(GetText(sameAdded), GetText(child)))
                        AddConflict(Conflict.ConflictType.AddAdd, null, child, sameAdded);
                    continue;
                }

                // mSrc[id] gives the source parent and siblings that Insert uses to place the
                // node; the source node itself goes into the destination tree.
                Insert(dstParent.Node, mSrc[id], child);
            }
        }

        TreeNode FindSameAddedInDst(TreeNode dstParent, TreeNode srcAdded)
        {
            foreach (TreeNode dstChild in dstParent.Children)
            {
                // Only destination children unknown to the base, which are the destination's
                // additions, are candidates.
                if (mBase.ContainsKey(dstChild.Declaration.Id))
                    continue;

                if (dstChild.Declaration.Identifier == srcAdded.Declaration.Identifier &&
                    DeclarationComparer.EqualsType(dstChild.Declaration, srcAdded.Declaration))
                    return dstChild;
            }

            return null;
        }

        /// <summary>
        /// Puts the node after the nearest source sibling before it that the destination parent
        /// holds, or first when there is none.
        /// </summary>
        void Insert(TreeNode dstParent, Entry srcEntry, TreeNode node)
        {
            List<TreeNode> srcSiblings = srcEntry.Parent.Children;
            int srcIndex = srcSiblings.IndexOf(srcEntry.Node);

            // Example: the source children are A, New, B and the destination children are B, A. A
            // is the nearest earlier sibling and sits at index 1, so New goes to index 2, giving
            // B, A, New.
            for (int i = srcIndex - 1; i >= 0; i--)
            {
                int siblingId = srcSiblings[i].Declaration.Id;
                int dstIndex = dstParent.Children.FindIndex(c => c.Declaration.Id == siblingId);

                if (dstIndex < 0)
                    continue;

                dstParent.Children.Insert(dstIndex + 1, node);
                return;
            }

            dstParent.Children.Insert(0, node);
        }

        bool SameText(string text1, string text2)
        {
            // Leading whitespace is trimmed on both sides and null counts as empty, so spacing
            // before a declaration never makes two texts differ.
            return TextComparer.StandardCompare(
                (text1 ?? string.Empty).TrimStart(),
                (text2 ?? string.Empty).TrimStart(),
                mCompareOptions);
        }

        void AddConflict(Conflict.ConflictType type, Entry baseEntry, Entry srcEntry, Entry dstEntry)
        {
            AddConflict(type,
                baseEntry == null ? null : baseEntry.Node,
                srcEntry == null ? null : srcEntry.Node,
                dstEntry == null ? null : dstEntry.Node);
        }

        void AddConflict(Conflict.ConflictType type, TreeNode baseNode, TreeNode srcNode, TreeNode dstNode)
        {
            mConflicts.Add(new Conflict(type, baseNode, srcNode, dstNode));
        }

        static int GetId(TreeNode node)
        {
            return node == null ? 0 : node.Declaration.Id;
        }

        static Dictionary<int, Entry> Index(TreeNode tree)
        {
            Dictionary<int, Entry> result = new Dictionary<int, Entry>();
            IndexNode(result, tree, null);
            return result;
        }

        static void IndexNode(Dictionary<int, Entry> index, TreeNode node, TreeNode parent)
        {
            index[node.Declaration.Id] = new Entry { Node = node, Parent = parent };

            foreach (TreeNode child in node.Children)
                IndexNode(index, child, node);
        }

        /// <summary>
        /// A node of one tree together with its parent in that tree; Parent is null for the root,
        /// whose children report parent Id 0 through GetId.
        /// </summary>
        class Entry
        {
            internal TreeNode Node;
            internal TreeNode Parent;
        }

        Dictionary<int, Entry> mBase;
        Dictionary<int, Entry> mSrc;
        Dictionary<int, Entry> mDst;

        readonly List<Conflict> mConflicts = new List<Conflict>();
        readonly CompareOptions mCompareOptions;
        readonly MergeText mMergeText;
    }
}
