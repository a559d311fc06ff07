/*
 * Pairs the source and destination sides of moved tree nodes. CheckChangedNode files each moved
 * node by item id, and ResolveMoveReferences, called once all nodes are checked, links each
 * matching pair both ways.
 */
using System.Collections;

using PlasticPipe5.Codice.CM.Common.Tree;

namespace PlasticPipe5.Codice.CM.Common.Serialization
{
	public class MovedReferencesBuilder
	{
		#region interfaces

		public interface IMovedNode
		{
			void SetMoveReference(IMovedNode reference);
		}

		#endregion

		public void CheckChangedNode(ChangedNode node)
		{
			if (!node.Moved)
				return;

			if (node.MovedSrc)
			{
				mMovedSrcNodes[node.RevInfo.ItemId] = node;
			}

			if (node.MovedDst)
			{
				mMovedDstNodes[node.RevInfo.ItemId] = node;
			}
		}

		public void ResolveMoveReferences()
		{
			foreach (DictionaryEntry de in mMovedSrcNodes)
			{
				// Nodes that don't implement IMovedNode, and ids seen on only one side, are
				// skipped.
				IMovedNode srcNode = mMovedSrcNodes[de.Key] as IMovedNode;
				IMovedNode dstNode = mMovedDstNodes[de.Key] as IMovedNode;

				if (srcNode == null || dstNode == null)
					continue;

				srcNode.SetMoveReference(dstNode);
				dstNode.SetMoveReference(srcNode);
			}
		}

		Hashtable mMovedSrcNodes = new Hashtable();
		Hashtable mMovedDstNodes = new Hashtable();
	}
}
