/*
 * Converts between revision types and localized display strings in both directions. The strings
 * are looked up once, when the class is first used, so they follow the localization active at that
 * moment. The reverse lookup tries every EnumRevisionType value in turn and compares its display
 * string with the given text, exact and case-sensitive.
 */
using System;

using Codice.CM.Common;
using Codice.LogWrapper;

namespace Codice.Client.BaseCommands
{
    public class StringItemType
    {
        public static string BIN_FILE = BaseCommandsLocalization.GetString(
            BaseCommandsLocalization.Name.MsgBinaryFile);
        public static string DIRECTORY = BaseCommandsLocalization.GetString(
            BaseCommandsLocalization.Name.MsgDirectory);
        public static string TXT_FILE = BaseCommandsLocalization.GetString(
            BaseCommandsLocalization.Name.MsgTextFile);
        public static string SYMLINK = BaseCommandsLocalization.GetString(
            BaseCommandsLocalization.Name.MsgLinkFile);

        public static string UNKNOWN = BaseCommandsLocalization.GetString(
            BaseCommandsLocalization.Name.MsgUnknown);

        /// <summary>
        /// Any type other than these four, including any newer enum value, shows as UNKNOWN.
        /// </summary>
        public static string GetItemType(EnumRevisionType type)
        {
            switch (type)
            {
                case EnumRevisionType.enBinaryFile:
                    return BIN_FILE;
                case EnumRevisionType.enDirectory:
                    return DIRECTORY;
                case EnumRevisionType.enTextFile:
                    return TXT_FILE;
                case EnumRevisionType.enSymLink:
                    return SYMLINK;
                default:
                    return UNKNOWN;
            }
        }

        /// <summary>
        /// If several enum values map to UNKNOWN, the text UNKNOWN returns the first of them in
        /// Enum.GetValues order. A null or unmatched string throws CmException with the given text.
        /// </summary>
        internal static EnumRevisionType GetItemTypeEnum(string type)
        {
            Array enums = Enum.GetValues(typeof(EnumRevisionType));

            foreach (EnumRevisionType revType in enums)
            {
                string name = GetItemType(revType);
                if (name.Equals(type))
                    return revType;
            }

            throw new CmException(
                "INVALID_REVISION_TYPE",
                type);
        }
    }
}
