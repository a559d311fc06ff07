/*
 * Carries a security-context change as a version byte, then the context as one byte and, in
 * version 1 only, an import author string. Passing an author to SetSecurityCtx raises the version
 * to 1, so the author is sent only when one was given. A reader accepts versions 0 and 1 and reads
 * the author only for 1.
 */
using Codice.CM.Common.Serialization;

namespace PlasticPipe.PlasticProtocol.Messages
{
    public class CmCallContextChangeInSecurityCtxMessage :
        ISecCtxChange,
        ICtxChangeMsg,
        INetworkMessage
    {
        void INetworkMessage.Serialize(PlasticBinaryWriter writer)
        {
            MethodVersion.Serialize(writer, mVersion);
            // The enum is cast to a single byte, so only values up to 255 round-trip.
            writer.WriteByte((byte)mSecurityCtx);
            if (mVersion == 0x01)
            {
                writer.WriteString(mImportAuthor);
            }
        }

        void INetworkMessage.Deserialize(PlasticBinaryReader reader)
        {
            byte version = reader.ReadByte();
            if (version > 1)
            {
                throw new CmCallContextChangeVersionNotSupportedException(
                    ChangeInCallContext.SecurityCtxChanged, 0, 0, version);
            }

            mSecurityCtx = (Codice.CM.Common.CmCallContext.SecurityContext)reader.ReadByte();
            if (version == 0x01)
            {
                mImportAuthor = reader.ReadString();
            }
        }

        ChangeInCallContext ICtxChangeMsg.GetType()
        {
            return ChangeInCallContext.SecurityCtxChanged;
        }

        void ICtxChangeMsg.SetVersion(byte version)
        {
            mVersion = version;
        }

        Codice.CM.Common.CmCallContext.SecurityContext ISecCtxChange.GetSecurityCtx()
        {
            return mSecurityCtx;
        }

        string ISecCtxChange.GetImportAuthor()
        {
            return mImportAuthor;
        }

        void ISecCtxChange.SetSecurityCtx(Codice.CM.Common.CmCallContext.SecurityContext ctx, string importAuthor)
        {
            mSecurityCtx = ctx;
            // A null or empty author leaves both the stored author and the version unchanged, so a
            // plain context change keeps the version 0 layout unless the version was already
            // raised.
            if (!string.IsNullOrEmpty(importAuthor))
            {
                mImportAuthor = importAuthor;
                mVersion = 0x01;
            }
        }

        Codice.CM.Common.CmCallContext.SecurityContext mSecurityCtx;
        byte mVersion;
        string mImportAuthor; //added later, this is why the version is new.
    }
}
