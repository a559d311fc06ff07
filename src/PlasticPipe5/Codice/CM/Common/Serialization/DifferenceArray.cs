/*
 * Keeps a list of Difference objects and gives them a binary form through SerializationBase.
 * Serialize writes the element count and then each difference through a SerializedObjectManager
 * that is handed a hashtable of security objects. After all differences it writes that table once.
 * Deserialize reads the same layout; only after every difference is read does it load the SEID
 * array and resolve each difference's security fields against it. The IList members forward to the
 * wrapped ArrayList.
 */
using System;
using System.Runtime.Serialization;
using System.Collections;
using PlasticPipe5.Codice.LogWrapper;

using PlasticPipe5.Codice.CM.Common.Merge;

namespace PlasticPipe5.Codice.CM.Common.Serialization
{
    [Serializable]
    public class DifferenceArray : SerializationBase, IList, ICollection, IEnumerable
    {
        /// <summary>
        /// The field initializer runs before the base deserialization constructor, which calls
        /// Deserialize and assigns this field, so the null does not overwrite the loaded list.
        /// </summary>
        ArrayList mData = null;

        /// <summary>
        /// The body is empty because SerializationBase's constructor already reads the payload and
        /// calls Deserialize.
        /// </summary>
        protected DifferenceArray(SerializationInfo info, StreamingContext context) :
            base(info, context)
        {
        }

        public DifferenceArray()
        {
            mData = new ArrayList();
        }

        /// <summary>
        /// Stores the given list itself, so later changes made through either reference are seen by
        /// both.
        /// </summary>
        public DifferenceArray(ArrayList data)
        {
            mData = data;
        }

        public ArrayList Data { get { return mData; } }

        /// <summary>
        /// Turns off sink mode for this instance so GetObjectData writes the real payload instead
        /// of a null entry.
        /// </summary>
        public void InitializeForAgregation()
        {
            mbSerializeOnSink = false;
        }

        public override void Serialize(PlasticBinaryWriter bw)
        { 
            // A null or empty list writes only a zero count and no security table, which matches
            // Deserialize returning right after reading a zero count.
            if (mData == null || mData.Count == 0)
            {
                bw.WriteInt(0);
                return;
            }

            int init = Environment.TickCount;

            bw.WriteInt(Data.Count);

            Hashtable securityObjects = new Hashtable();
            SerializedObjectManager serializationManager =
                new SerializedObjectManager(securityObjects, true, true);

            SerializationHelper serializationHelper = new SerializationHelper();

            // Each element is cast to Difference, so any other object added through the IList
            // members makes this loop throw InvalidCastException.
            foreach(Difference difference in Data)
            {
                serializationManager.SerializeDifference(difference, bw);
            }

            serializationHelper.SerializeSEIDHashtable(securityObjects, bw);

            mLog.InfoFormat("DifferenceArray[{0}] serialized in {1} ms.",
                mData.Count, Environment.TickCount - init);
        }

        public override void Deserialize(PlasticBinaryReader br)
        {
            // A null reader comes from a null payload and yields an empty list.
            if (br == null)
            {
                mData = new ArrayList();
                return;
            }

            int init = Environment.TickCount;

            int count = br.ReadInt32();

            // Rejects negative counts and counts larger than the bytes left before allocating; for
            // example, a count of 50 with 10 bytes remaining throws.
            if (count < 0 || count > br.BaseStream.Length - br.BaseStream.Position)
                throw new SerializationException("Invalid element count: " + count);

            mData = new ArrayList(count);

            if (count == 0)
            {
                return;
            }

            // No hashtable is needed when reading, because the security objects come from the SEID
            // array read after the differences.
            SerializedObjectManager serializationManager =
                new SerializedObjectManager(null, true, true);

            SerializationHelper serializationHelper = new SerializationHelper();

            for(int i = 0 ; i < count; i++)
            {
                mData.Add(serializationManager.DeserializeDifference(br));
            }

            // The SEID array must be read only after all differences, matching the order in which
            // Serialize wrote the table.
            SEID[] securityObjects = SerializedSecurityObjectManager.
                DeserializeSEIDArray(br);

            foreach(Difference difference in mData)
            {
                serializationHelper.ResolveSEIDFielsDifference(
                    difference, securityObjects);
            }

            mLog.InfoFormat("DifferenceArray[{0}] deserialized in {1} ms.",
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

        public int IndexOf(object move) { return mData.IndexOf(move); }

        public void RemoveAt(int index) { mData.RemoveAt(index); }

        public void Remove(object difference) { mData.Remove(difference); }

        public void Insert(int index, object tmpSrcMove) { mData.Insert(index, tmpSrcMove); }

        /// <summary>
        /// The clone is shallow: the list is new but holds the same difference objects.
        /// </summary>
        public DifferenceArray Clone()
        {
            ArrayList clonedArray = mData.Clone() as ArrayList;
            return new DifferenceArray(clonedArray);
        }

        public int Add(object newDiff)
        {
            return mData.Add(newDiff);
        }

        public bool Contains(object diff)
        {
            return mData.Contains(diff);
        }

        public void AddRange(System.Collections.ICollection arrayList)
        {
            mData.AddRange(arrayList);
        }

        public void Clear()
        {
            mData.Clear();
        }
        #endregion

    }
}
