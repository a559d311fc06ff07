using System.Collections.Generic;
using System.IO;
using System.Text;

using Codice.Tree;

namespace Codice.CM.SemanticMerge.MultiFile
{
    /// <summary>
    /// Builds one tree per contributor side (base, source, destination) that holds the files of
    /// all the move contributors, in their order, so a declaration moved from one file to another
    /// is seen as moved between two containers of the same tree. A file a side doesn't hold is
    /// an empty file there. The file nodes take the item id as identifier and share their Id on
    /// the three sides.
    /// </summary>
    public static class MultiFileDifferencesCalculator
    {
        public static void BuildMultiFileTreeNodes(
            List<MergeMoveContributor> moveContributors,
            out TreeNode baseTreeNode,
            out TreeNode dstTreeNode,
            out TreeNode srcTreeNode)
        {
            baseTreeNode = BuildRoot();
            dstTreeNode = BuildRoot();
            srcTreeNode = BuildRoot();

            dstTreeNode.Declaration.Id = baseTreeNode.Declaration.Id;
            srcTreeNode.Declaration.Id = baseTreeNode.Declaration.Id;

            foreach (MergeMoveContributor contributor in moveContributors)
            {
                string extension = Path.GetExtension(
                    contributor.SrcPath ?? contributor.BasePath ?? contributor.DstPath);

                IParser parser = SemanticParserCache.GetSemanticParser(
                    new LanguageInfo(contributor.Language, extension));

                TreeNode baseFile = Parse(parser, contributor.BasePath, contributor.ItemId);
                TreeNode dstFile = Parse(parser, contributor.DstPath, contributor.ItemId);
                TreeNode srcFile = Parse(parser, contributor.SrcPath, contributor.ItemId);

                dstFile.Declaration.Id = baseFile.Declaration.Id;
                srcFile.Declaration.Id = baseFile.Declaration.Id;

                baseTreeNode.AddChild(baseFile);
                dstTreeNode.AddChild(dstFile);
                srcTreeNode.AddChild(srcFile);
            }
        }

        static TreeNode Parse(IParser parser, string path, long itemId)
        {
            TreeNode result;

            if (path == null)
            {
                result = parser.Parse(string.Empty, string.Empty);
            }
            else
            {
                Encoding encoding;
                result = AutomaticSemanticMerge.ParseFile(parser, path, out encoding);
            }

            result.Declaration.Identifier = itemId.ToString();
            return result;
        }

        static TreeNode BuildRoot()
        {
            return new TreeNode(new ContainerDeclaration(
                string.Empty, MULTI_FILE_ALIAS, null, null, null,
                LocationSpan.Default, string.Empty, string.Empty, 0, 0));
        }

        const string MULTI_FILE_ALIAS = "multi-file";
    }
}
