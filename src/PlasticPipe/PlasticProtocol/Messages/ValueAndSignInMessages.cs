/*
 * Defines small messages that carry one primitive or string value, a string array, or optional
 * sign-in details for OIDC or SAML. Each one writes a version byte and then its payload, and
 * Deserialize reads the payload back in the same order. Nullable payloads start with a boolean
 * flag, but the flag's meaning differs between messages: StringMessage writes true when a value
 * follows, while the two sign-in messages write true when the value is null.
 */
using System;
using System.Collections.Generic;

using Codice.CM.Common;
using Codice.CM.Common.Serialization;

namespace PlasticPipe.PlasticProtocol.Messages
{
    public class BoolResponseMessage : INetworkMessage
    {
        public byte Version;
        public bool Response;

        public void Serialize(PlasticBinaryWriter writer)
        {
            MethodVersion.Serialize(writer, Version);
            writer.WriteBool(Response);
        }

        public void Deserialize(PlasticBinaryReader reader)
        {
            Version = MethodVersion.DeserializeCheckVersionZero(reader);
            Response = reader.ReadBoolean();
        }
    }

    public class Int32Message : INetworkMessage
    {
        public byte Version;
        public Int32 Int32;

        public void Serialize(PlasticBinaryWriter writer)
        {
            MethodVersion.Serialize(writer, Version);
            writer.WriteInt32(Int32);
        }

        public void Deserialize(PlasticBinaryReader reader)
        {
            Version = MethodVersion.DeserializeCheckVersionZero(reader);
            Int32 = reader.ReadInt32();
        }
    }

    public class Int64ResponseMessage : INetworkMessage
    {
        public byte Version;
        public Int64 Response;

        public void Serialize(PlasticBinaryWriter writer)
        {
            MethodVersion.Serialize(writer, Version);
            writer.WriteInt64(Response);
        }

        public void Deserialize(PlasticBinaryReader reader)
        {
            Version = MethodVersion.DeserializeCheckVersionZero(reader);
            Response = reader.ReadInt64();
        }
    }

    public class StringMessage : INetworkMessage
    {
        public byte Version;
        public String Str;

        public void Serialize(PlasticBinaryWriter writer)
        {
            MethodVersion.Serialize(writer, Version);
            // The flag is true when a string follows, so null and an empty string stay distinct
            // across the wire.
            writer.WriteBool(Str != null);
            if (Str != null)
                writer.WriteString(Str);
        }

        public void Deserialize(PlasticBinaryReader reader)
        {
            Version = MethodVersion.DeserializeCheckVersionZero(reader);
            // When the flag is false, Str is not assigned and keeps its current value, which is
            // null on a new instance.
            if (reader.ReadBoolean())
                Str = reader.ReadString();
        }
    }

    public class StringArrayResponseMessage : INetworkMessage
    {
        public byte Version;
        /// <summary>
        /// Must be non-null before Serialize, which reads Length on it directly.
        /// </summary>
        public String[] Response;

        public void Serialize(PlasticBinaryWriter writer)
        {
            MethodVersion.Serialize(writer, Version);
            writer.WriteInt32(Response.Length);
            for (int i = 0; i < Response.Length; i++)
                writer.WriteString(Response[i]);
        }

        public void Deserialize(PlasticBinaryReader reader)
        {
            Version = MethodVersion.DeserializeCheckVersionZero(reader);
            int count = reader.ReadInt32();
            List<string> response = new List<string>();
            for (int i = 0; i < count; i++)
                response.Add(reader.ReadString());
            // Collected in a list first and then converted, so the field is always a new array
            // sized to the received count.
            Response = response.ToArray();
        }
    }

    public class OidcSignInInfoMessage : INetworkMessage
    {
        public byte Version;
        public OidcSignInInfo SignInInfo;

        public void Serialize(PlasticBinaryWriter writer)
        {
            MethodVersion.Serialize(writer, Version);

            if (SignInInfo == null)
            {
                // Here true means no sign-in info follows, which is the opposite of the flag used
                // by StringMessage.
                writer.WriteBool(true);
                return;
            }

            writer.WriteBool(false);
            // Provider name comes before the sign-in URL, and Deserialize reads the two strings in
            // that order.
            writer.WriteString(SignInInfo.ProviderName);
            writer.WriteString(SignInInfo.SignInUrl);
        }

        public void Deserialize(PlasticBinaryReader reader)
        {
            Version = MethodVersion.DeserializeCheckVersionZero(reader);

            // A true flag means the sender had no info, so SignInInfo stays null and nothing more
            // is read.
            if (reader.ReadBoolean())
                return;

            SignInInfo = new OidcSignInInfo();
            SignInInfo.ProviderName = reader.ReadString();
            SignInInfo.SignInUrl = reader.ReadString();
        }
    }
    public class SamlSignOnInfoMessage : INetworkMessage
    {
        public byte Version;
        public SamlSignOnInfo SignOnInfo;

        public void Serialize(PlasticBinaryWriter writer)
        {
            MethodVersion.Serialize(writer, Version);

            // Uses the same inverted flag as the OIDC message: true means null and nothing else
            // follows.
            if (SignOnInfo == null)
            {
                writer.WriteBool(true);
                return;
            }

            writer.WriteBool(false);
            writer.WriteString(SignOnInfo.SignOnUrl);
        }

        public void Deserialize(PlasticBinaryReader reader)
        {
            Version = MethodVersion.DeserializeCheckVersionZero(reader);

            // When the flag is true, SignOnInfo keeps its default null; otherwise one URL string
            // is read into a new instance.
            if (reader.ReadBoolean())
                return;

            SignOnInfo = new SamlSignOnInfo();
            SignOnInfo.SignOnUrl = reader.ReadString();
        }
    }
}
