/*
 * A linked list whose removals can be requested while it is being enumerated. DelayedRemove only
 * records the item, and pending removals are applied at the start of the next enumeration or
 * emptiness check. This lets callers drop items from inside a foreach over the list without
 * changing it under the running enumerator.
 */
using System.Collections;
using System.Collections.Generic;

namespace Codice.Client.BaseCommands.Sync.Pull.Trees.Matchers
{
    internal class PotentialList<T> : IEnumerable<T>
    {
        public bool IsEmpty()
        {
            if (mList.Count == 0)
                return true;

            CleanPendingRemoves();

            return mList.Count == 0;
        }

        public void Add(T item)
        {
            mList.AddLast(item);
        }

        public void AddRange(IEnumerable<T> items)
        {
            foreach (T item in items)
                mList.AddLast(item);
        }

        /// <summary>
        /// Recording the same item twice before a cleanup throws, since Dictionary.Add rejects
        /// duplicate keys.
        /// </summary>
        public void DelayedRemove(T item)
        {
            mPendingsToRemove.Add(item, null);
        }

        public IEnumerator<T> GetEnumerator()
        {
            CleanPendingRemoves();
            return mList.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }

        /// <summary>
        /// Removes the first occurrence of each pending item and stops early once all have been
        /// found. Pending items that are not in the list are discarded by the final Clear.
        /// </summary>
        void CleanPendingRemoves()
        {
            if (mPendingsToRemove.Count == 0)
                return;

            LinkedListNode<T> currentNode = mList.First;

            while (currentNode != null)
            {
                if (!mPendingsToRemove.ContainsKey(currentNode.Value))
                {
                    currentNode = currentNode.Next;
                    continue;
                }

                mPendingsToRemove.Remove(currentNode.Value);

                LinkedListNode<T> nodeToRemove = currentNode;
                currentNode = nodeToRemove.Next;

                mList.Remove(nodeToRemove);

                if (mPendingsToRemove.Count == 0)
                    return;
            }

            mPendingsToRemove.Clear();
        }

        LinkedList<T> mList = new LinkedList<T>();
        Dictionary<T, object> mPendingsToRemove = new Dictionary<T, object>();
    }
}
