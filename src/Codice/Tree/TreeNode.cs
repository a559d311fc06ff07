using System.Collections.Generic;

namespace Codice.Tree
{
    /// <summary>
    /// A node of the semantic tree of a file: one declaration and the declarations it contains.
    /// Children keep the order they have in the file.
    /// </summary>
    public class TreeNode
    {
        public Declaration Declaration { get; private set; }

        public List<TreeNode> Children { get; private set; }

        public bool HasChildren
        {
            get { return Children != null && Children.Count > 0; }
        }

        public TreeNode(Declaration declaration)
        {
            Declaration = declaration;
            Children = new List<TreeNode>();
        }

        public TreeNode(Declaration declaration, List<TreeNode> children)
        {
            Declaration = declaration;
            Children = children ?? new List<TreeNode>();
        }

        public void SetDeclaration(Declaration declaration)
        {
            Declaration = declaration;
        }

        public void AddChild(TreeNode child)
        {
            Children.Add(child);
        }

        public void AddChildren(IEnumerable<TreeNode> children)
        {
            Children.AddRange(children);
        }

        public void RemoveChild(TreeNode child)
        {
            Children.Remove(child);
        }

        public override string ToString()
        {
            return Declaration == null ? string.Empty : Declaration.ToString();
        }
    }
}
