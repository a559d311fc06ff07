/*
 * Serializable pair of a tree root and a changeset id.
 */
using System;

namespace PlasticPipe5.Codice.CM.Common.Tree
{
	[Serializable]
	public class SelectorContent
	{
		public TreeNode Tree;
		public long ChangesetId;
	}
}
