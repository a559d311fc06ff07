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
        ArrayList mData = null;

        protected MergeConflictArray(SerializationInfo info, StreamingContext context) :
            base(info, context)
        {
        }

        public MergeConflictArray()
        {
            mData = new ArrayList();
        }

        public MergeConflictArray(ArrayList data)
        {
            mData = data;
        }

        public ArrayList Data { get { return mData; } }

        public void InitializeForAgregation()
        {
            mbSerializeOnSink = false;
        }

        /// <summary>
        /// Same layout as DifferenceArray: the count, then each conflict, then the security table
        /// built while writing them.
        /// </summary>
        public override void Serialize(PlasticBinaryWriter bw)
        { 
            if (mData == null || mData.Count == 0)
            {
                bw.WriteInt(0);
                return;
            }

            int init = Environment.TickCount;

            bw.WriteInt(Data.Count);

            // Security objects are gathered during element serialization and written once at the
            // end.
            Hashtable securityObjects = new Hashtable();
            SerializedObjectManager serializationManager =
                new SerializedObjectManager(securityObjects, true, true);

            SerializationHelper serializationHelper = new SerializationHelper();

            foreach(MergeConflict conflict in Data)
            {
                serializationManager.SerializeMergeConflict(conflict, bw);
            }

            serializationHelper.SerializeSEIDHashtable(securityObjects, bw);

            mLog.InfoFormat("MergeConflictArray[{0}] serialized in {1} ms.",
                mData.Count, Environment.TickCount - init);
        }

        public override void Deserialize(PlasticBinaryReader br)
        {
            if (br == null)
            {
                mData = new ArrayList();
                return;
            }

            int init = Environment.TickCount;

            int count = br.ReadInt32();

            // A count that is negative or larger than the bytes left is rejected as corrupt before
            // the list is allocated.
            if (count < 0 || count > br.BaseStream.Length - br.BaseStream.Position)
                throw new SerializationException("Invalid element count: " + count);

            mData = new ArrayList(count);

            if (count == 0)
            {
                return;
            }

            SerializedObjectManager serializationManager =
                new SerializedObjectManager(null, true, true);

            SerializationHelper serializationHelper = new SerializationHelper();

            for(int i = 0 ; i < count; i++)
            {
                mData.Add(serializationManager.DeserializeMergeConflict(br));
            }

            // Must be read after all conflicts, the same order the serializer used to write them.
            SEID[] securityObjects = SerializedSecurityObjectManager.
                DeserializeSEIDArray(br);

            // Resolution waits until the security table has been read, since conflicts refer to
            // its entries.
            foreach(MergeConflict conflict in mData)
            {
                serializationHelper.ResolveSEIDFielsMergeConflict(
                    conflict, securityObjects);
            }

            mLog.InfoFormat("MergeConflictArray[{0}] deserialized in {1} ms.",
                mData.Count, Environment.TickCount - init);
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
            ArrayList clonedArray = mData.Clone() as ArrayList;
            return new MergeConflictArray(clonedArray);
        }

        public int Add(object newConflict)
        {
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
