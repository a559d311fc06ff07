/*
 * Carries an optional LockRule whose layout depends on the version. A leading flag marks a missing
 * rule. Otherwise, versions up to 1 put a placeholder empty string before the rule text, version 0
 * adds a placeholder bool after it, and version 2 appends the excluded branches. Deserialize is
 * called with the bounds 1 and 2.
 */
using System.Collections.Generic;
using System.IO;

using Codice.CM.Common;
using Codice.CM.Common.Serialization;

namespace PlasticPipe.PlasticProtocol.Messages
{
    internal class LockRuleResponseMessage : INetworkMessage
    {
        internal LockRule LockRule;

        public void Serialize(PlasticBinaryWriter writer)
        {
            MethodVersion.Serialize(writer, Version);

            // True means there is no rule; the reader then returns and leaves LockRule as it was.
            writer.WriteBool(LockRule == null);

            if (LockRule == null)
                return;

            if (Version <= 1)
                // Dummy
                writer.WriteString(string.Empty);

            writer.WriteString(LockRule.Rules);

            if (Version == 0)
                // Dummy
                writer.WriteBool(true);


            if (Version != 2)
                return;

            // For example, branches main and dev write 2 and then both names. A null list writes
            // -1 and nothing more, so the reader can tell null apart from empty.
            int noExcludedBranches = LockRule.ExcludedBranches != null ?
                LockRule.ExcludedBranches.Count : -1;

            writer.WriteInt32(noExcludedBranches);

            if (LockRule.ExcludedBranches == null)
                return;

            foreach (string branch in LockRule.ExcludedBranches)
                writer.WriteString(branch);
        }

        public void Deserialize(PlasticBinaryReader reader)
        {
            Version = MethodVersion.DeserializeCheckVersion(reader, 1, 2);

            if (reader.ReadBoolean())
                return;

            if (Version <= 1)
                reader.ReadString(); // Dummy

            string rule = reader.ReadString();

            if (Version != 2)
            {
                LockRule = new LockRule(rule, null);
                return;
            }

            int noExcludedBranches = reader.ReadInt32();

            if (noExcludedBranches == -1)
            {
                LockRule = new LockRule(rule, null);
                return;
            }

            // By this point -1 has already been handled, so only other negative counts reach the
            // exception.
            if (noExcludedBranches < 0)
                throw new InvalidDataException(
                    "Invalid excluded branches count: " + noExcludedBranches);

            List<string> excludedBranches = new List<string>();

            for (int i = 0; i < noExcludedBranches; i++)
                excludedBranches.Add(reader.ReadString());

            LockRule = new LockRule(rule, excludedBranches);
        }

        internal byte Version = 2;
    }
}
