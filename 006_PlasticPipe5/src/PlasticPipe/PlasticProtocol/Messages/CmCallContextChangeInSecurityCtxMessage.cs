/*
 * Announces a change of security context within a call context. The payload after the version
 * header is a single byte holding the SecurityContext value. GetType tags the message as
 * SecurityCtxChanged so a receiver can pick it out from the other change messages, and the version
 * defaults to zero until SetVersion is called.
 */
using Codice.CM.Common.Serialization;
using Codice.CM.Common;

namespace PlasticPipe.PlasticProtocol.Messages
{
    public class CmCallContextChangeInSecurityCtxMessage: ISecCtxChange
    {
        void INetworkMessage.Serialize(Codice.CM.Common.Serialization.PlasticBinaryWriter writer)
        {
            MethodVersion.Serialize(writer, mVersion);
            // The enum is narrowed to one byte, so its values must fit in 0 to 255. Deserialize
            // casts the byte straight back without checking that it names a defined member.
            writer.WriteByte((byte)mSecurityCtx);
        }

        void INetworkMessage.Deserialize(Codice.CM.Common.Serialization.PlasticBinaryReader reader)
        {
            MethodVersion.Deserialize(reader);
            mSecurityCtx = (CmCallContext.SecurityContext)reader.ReadByte();
        }

        ChangeInCallContext ICtxChangeMsg.GetType()
        {
            return ChangeInCallContext.SecurityCtxChanged;
        }

        void ICtxChangeMsg.SetVersion(byte version)
        {
            mVersion = version;
        }

        CmCallContext.SecurityContext ISecCtxChange.GetSecurityCtx()
        {
            return mSecurityCtx;
        }

        void ISecCtxChange.SetSecurityCtx(CmCallContext.SecurityContext ctx)
        {
            mSecurityCtx = ctx;
        }

        CmCallContext.SecurityContext mSecurityCtx;

        byte mVersion = 0;
    }
}
