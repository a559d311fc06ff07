/*
 * Sends an optional lock rule. After the version byte, a bool that is true when the rule is null
 * is written. If the rule is not null, its lock server, rules text and require-head flag follow.
 */
using System;
using PlasticPipe5.Codice.CM.Common;
using PlasticPipe5.Codice.CM.Common.Serialization;

namespace PlasticPipe5.PlasticPipe.PlasticProtocol.Messages
{
    public class LockRuleResponseMessage : INetworkMessage
    {
        public byte Version = 0;

        public LockRule LockRule;

        public void Serialize(PlasticBinaryWriter writer)
        {
            MethodVersion.Serialize(writer, Version);

            // True here means absent, so the reader stops after this flag when it is set.
            writer.WriteBool(LockRule == null);
            if (LockRule == null)
                return;

            writer.WriteString(LockRule.LockServer);
            writer.WriteString(LockRule.Rules);
            writer.WriteBool(LockRule.RequireHead);
        }

        public void Deserialize(PlasticBinaryReader reader)
        {
            Version = MethodVersion.Deserialize(reader);

            if (reader.ReadBoolean())
                return;

            string lockServer = reader.ReadString();
            string rules = reader.ReadString();
            bool requireHead = reader.ReadBoolean();

            // The rule is rebuilt through its constructor from the three values, read in the order
            // they were written.
            LockRule = new LockRule(lockServer, rules, requireHead);
        }
    }
}
