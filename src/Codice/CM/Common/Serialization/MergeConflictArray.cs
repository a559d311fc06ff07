/*
 * Holds a list of merge conflicts in an ArrayList and exposes it through the non-generic IList
 * interface, with each list member forwarding straight to that ArrayList. Binary reading and
 * writing are handed to SerializeMergeResult's latest-format routines, so the wire layout is
 * defined there rather than here. Deserialize swaps in a new backing list, so a list taken earlier
 * through Data stops tracking this instance.
 */
using System;
using System.Runtime.Serialization;
using System.Collections;

using Codice.CM.Common.Merge;
using Codice.LogWrapper;

namespace Codice.CM.Common.Serialization
{
    [Serializable]
    public class MergeConflictArray : SerializationBase, IList, ICollection, IEnumerable
    {
        /// <summary>
        /// Backing store for every list member; Deserialize replaces it rather than refilling it.
        /// </summary>
        ArrayList mData = null;

        public MergeConflictArray()
        {
            mData = new ArrayList();
        }

        /// <summary>
        /// Keeps the caller's ArrayList itself, so later changes made through either reference show
        /// up in both.
        /// </summary>
        public MergeConflictArray(ArrayList data)
        {
            mData = data;
        }

        public ArrayList Data { get { return mData; } }

        /// <summary>
        /// Uses the latest layout of SerializeMergeResult, the one every message reads.
        /// </summary>
        public override void Serialize(PlasticBinaryWriter bw)
        {
            SerializeMergeResult.SerializeMergeConflictArrayLatestFormat(this, bw);
        }

        public override void Deserialize(PlasticBinaryReader br)
        {
            // A null reader leaves an empty list instead of failing.
            if (br == null)
            {
                mData = new ArrayList();
                return;
            }

            // Reads into a temporary array and takes over that array's ArrayList.
            mData = SerializeMergeResult.DeserializeMergeConflictArrayLatestFormat(br).Data;
        }

        #region IList Members
        public bool IsReadOnly { get { return mData.IsReadOnly; } }

        public bool IsFixedSize { get { return mData.IsFixedSize; } }

        public bool IsSynchronized { get { return mData.IsSynchronized; } }

        public object SyncRoot { get { return mData.SyncRoot; } }

        public int Count { get { return mData.Count; } }

        public void CopyTo(Array array, int index) { mData.CopyTo(array, index); }

        public IEnumerator GetEnumerator() { return mData.GetEnumerator(); }

        public object this[int i]
        {
            get { return mData[i]; }
            set { mData[i] = value; }
        }

        public void RemoveAt(int index) { mData.RemoveAt(index); }

        public void Remove(object conflict) { mData.Remove(conflict); }

        /// <summary>
        /// Shallow copy: the conflict objects are shared with the original.
        /// </summary>
        public MergeConflictArray Clone()
        {
            // Adding to or removing from the clone leaves the original's list unchanged, because
            // only the ArrayList itself is duplicated.
            ArrayList clonedArray = mData.Clone() as ArrayList;
            return new MergeConflictArray(clonedArray);
        }

        public int Add(object newConflict)
        {
            // Returns the index where the item was placed, as ArrayList.Add does.
            return mData.Add(newConflict);
        }

        public void AddRange(System.Collections.ICollection arrayList)
        {
            mData.AddRange(arrayList);
        }

        public void Clear()
        {
            mData.Clear();
        }

        public bool Contains(object conflict)
        {
            return mData.Contains(conflict);
        }

        public int IndexOf(object value)
        {
            return mData.IndexOf(value);
        }

        public void Insert(int index, object value)
        {
            mData.Insert(index, value);
        }
        #endregion
    }
}
