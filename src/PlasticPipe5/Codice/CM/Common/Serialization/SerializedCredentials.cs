/*
 * Carries a Credentials value through the binary serialization path: Serialize and Deserialize
 * hand the value to SerializedSecurityObjectManager, so the byte layout lives there, and Data
 * exposes whatever was last set or read.
 */
using System;

using System.Runtime.Serialization;

using PlasticPipe5.Codice.Utils;

namespace PlasticPipe5.Codice.CM.Common.Serialization
{
    [Serializable]
    public class SerializedCredentials : SerializationBase
    {
        public Credentials Data
        {
            get { return mData; }
        }

        /// <summary>
        /// Only clears the base class flag mbSerializeOnSink; the credentials themselves are
        /// untouched.
        /// </summary>
        public void InitializeForAgregation()
        {
            mbSerializeOnSink = false;
        }

        public SerializedCredentials(Credentials data)
        {
            mData = data;
        }

        /// <summary>
        /// Leaves mData null, so Data returns null until Deserialize runs.
        /// </summary>
        protected SerializedCredentials(
            System.Runtime.Serialization.SerializationInfo info,
            System.Runtime.Serialization.StreamingContext context)
            : base(info, context)
        {
        }

        public override void Serialize(PlasticBinaryWriter bw)
        {
            SerializedSecurityObjectManager.SerializeCredentials(mData, bw);
        }

        public override void Deserialize(PlasticBinaryReader br)
        {
            mData = SerializedSecurityObjectManager.DeserializeCredentials(br);
        }

        Credentials mData = null;
    }
}
