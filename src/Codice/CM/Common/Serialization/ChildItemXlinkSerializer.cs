/*
 * Writes and reads an xlink as a binary record: a GUID, where the empty GUID stands for null, then
 * the writable flag, expansion rules, root, name, changeset GUID, repository spec and two relative
 * flags. SerializeXlink and DeserializeXlink must keep the same field order. Reading also accepts
 * older layouts. DeserializeXlinkBasicInfo takes the first 17 bytes as either GUID-then-boolean or
 * boolean-then-GUID. DeserializeXlink then checks whether the next string is an expansion-rule
 * count or a bare root path.
 */
using System;
using System.Collections.Generic;

using Codice.CM.Common.Tree;
using Codice.LogWrapper;

namespace Codice.CM.Common.Serialization
{
    public class ChildItemXlinkSerializer
    {
        /// <summary>
        /// A null xlink is written as only the 16 bytes of the empty GUID.
        /// DeserializeXlinkBasicInfo stops on that value and returns null, so nothing else follows
        /// it.
        /// </summary>
        public static void SerializeXlink(
            Xlink xlink, PlasticBinaryWriter writer)
        {
            if (xlink == null)
            {
                writer.WriteBytes(GUID_FOR_NULL_OBJECT.ToByteArray());
                return;
            }

            SerializedObjectManager.SerializeGUID(xlink.GUID, writer);
            writer.WriteBool(xlink.Writable);
            // Expansion rules are written before Root so the reader can check whether the string
            // after the flag is a count or a root path.
            SerializeExpansionRules(xlink.ExpansionRules, writer);
            writer.WriteString(xlink.Root);
            writer.WriteString(xlink.Name);
            writer.WriteBytes(xlink.ChangesetGuid.ToByteArray());
            SerializedObjectManager.SerializeRepSpec(xlink.RepSpec, writer);
            writer.WriteBool(xlink.RelativeRepository);
            writer.WriteBool(xlink.RelativeServer);
        }

        public static Xlink DeserializeXlink(PlasticBinaryReader reader)
        {
            Xlink result = DeserializeXlinkBasicInfo(reader);

            if (result == null)
                return null;

            // Since in Plastic 8.0.18 version, a field has been added into the serialized chunk to indicate
            // the number of expansion rules + the old serialized field 'root'.
            // This has been done because it was not possible to distinguish between the old serialized
            // xlink version with expansion rules, and the new versions.
            string field = reader.ReadString();
            // A parsable short is taken as the rule count. For example "2" reads two rules and
            // then the real root string, while "-1" gives null rules and still reads the root
            // next. A field read as the root is what a stream without the count field holds.
            if (!IsNumExpansionRules(field, out short numExpansionRules))
            {
                result.Root = field;
            }
            else
            {
                result.ExpansionRules = DeserializeExpansionRules(numExpansionRules, reader);
                result.Root = reader.ReadString();
            }

            result.Name = reader.ReadString();
            // The changeset GUID is read as exactly 16 raw bytes, matching the ToByteArray write.
            result.ChangesetGuid = new Guid(reader.ReadBytes(16));
            result.RepSpec = SerializedObjectManager.DeserializeRepSpec(reader);
            result.RelativeRepository = reader.ReadBoolean();
            result.RelativeServer = reader.ReadBoolean();
            return result;
        }

        /// <summary>
        /// The count goes out as a decimal string, not an integer, so it fills the same string slot
        /// the older format used for the root.
        /// </summary>
        static void SerializeExpansionRules(IList<ExpansionRule> expansionRules, PlasticBinaryWriter writer)
        {
            if (expansionRules == null)
            {
                // We just write a negative number to know which one is NULL
                writer.WriteString("-1");
                return;
            }

            writer.WriteString(expansionRules.Count.ToString());
            foreach (ExpansionRule rule in expansionRules)
            {
                writer.WriteBytes(rule.Branch.ToByteArray());
                writer.WriteBytes(rule.TargetBranch.ToByteArray());
                writer.WriteBool(rule.bIsUserDefined);
            }
        }

        /// <summary>
        /// Expects a non-empty field, since it reads the first character. A leading '/' means a
        /// root path. Text that is neither a path nor a short number is logged and still used as
        /// the root, with the count set to -1.
        /// </summary>
        static bool IsNumExpansionRules(string field, out short numExpansionRules)
        {
            if (field[0] == '/')
            {
                numExpansionRules = -1;
                return false;
            }

            if (short.TryParse(field, out numExpansionRules))
                return true;

            mLog.WarnFormat(
                "The field '{0}' is not a valid root (cm path) but it's not a number so it will be used as root.",
                field);
            numExpansionRules = -1;
            return false;
        }

        /// <summary>
        /// A negative count means the list was null when written, and zero gives an empty list.
        /// Each rule reads two 16-byte GUIDs and a boolean, in the order SerializeExpansionRules
        /// writes them.
        /// </summary>
        static IList<ExpansionRule> DeserializeExpansionRules(short numExpansionRules, PlasticBinaryReader reader)
        {
            if (numExpansionRules < 0)
            {
                return null;
            }

            IList<ExpansionRule> expansionRules = new List<ExpansionRule>(numExpansionRules);
            for (int i = 0; i < numExpansionRules; i++)
            {
                ExpansionRule rule = new ExpansionRule();
                rule.Branch = new Guid(reader.ReadBytes(16));
                rule.TargetBranch = new Guid(reader.ReadBytes(16));
                rule.bIsUserDefined = reader.ReadBoolean();

                expansionRules.Add(rule);
            }
            return expansionRules;
        }

        /// <summary>
        /// Reads 16 bytes plus one more byte, then picks the layout by which of the two candidate
        /// flag positions holds 0 or 1.
        /// </summary>
        static Xlink DeserializeXlinkBasicInfo(PlasticBinaryReader reader)
        {
            byte[] firstBuffer = reader.ReadBytes(16);
            Guid firstGuid = new Guid(firstBuffer);

            if (firstGuid == GUID_FOR_NULL_OBJECT)
                return null;

            byte bWritableByte = reader.ReadByte();

            Xlink result = new Xlink();

            // We have to distinguish between the new version we release in V1
            // and the old version of the server

            if (!IsBooleanByte(firstBuffer[0]) &&
                IsBooleanByte(bWritableByte))
            {
                // THE NEW FORMAT: guid+Boolean

                result.GUID = firstGuid;
                result.Writable = bWritableByte == TRUE_BYTE_VALUE;
                return result;
            }

            // Old layout: byte 0 is the flag, and the GUID is bytes 1 to 15 of the first buffer
            // followed by the 17th byte, 16 bytes in all.
            if (IsBooleanByte(firstBuffer[0]) &&
                !IsBooleanByte(bWritableByte))
            {
                // THE OLD FORMAT: Boolean+guid

                List<byte> guidBytes = new List<byte>(16);

                for (int i = 1; i < firstBuffer.Length; i++)
                {
                    guidBytes.Add(firstBuffer[i]);
                }

                guidBytes.Add(bWritableByte);

                result.GUID = new Guid(guidBytes.ToArray());
                result.Writable = firstBuffer[0] == TRUE_BYTE_VALUE;
                return result;
            }

            // When both candidate bytes, or neither, look like booleans, the layout cannot be told
            // apart. The new layout is assumed and a warning is logged.
            result.GUID = firstGuid;
            result.Writable = bWritableByte == TRUE_BYTE_VALUE;

            mLog.WarnFormat(
                "Ambiguous xlink format, used the new format (GUID+Boolean). Xlink: {0} Writable: {1}",
                result.GUID, result.Writable);

            return result;
        }

        static bool IsBooleanByte(byte byteValue)
        {
            return byteValue == TRUE_BYTE_VALUE || byteValue == FALSE_BYTE_VALUE;
        }

        static readonly Guid GUID_FOR_NULL_OBJECT = Guid.Empty;
        static readonly ILog mLog = LogManager.GetLogger("TreeNodeReader");

        const byte FALSE_BYTE_VALUE = 0;
        const byte TRUE_BYTE_VALUE = 1;
    }
}
