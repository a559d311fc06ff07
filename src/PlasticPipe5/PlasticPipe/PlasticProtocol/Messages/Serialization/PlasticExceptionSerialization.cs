/*
 * Turns exceptions into a compact binary form for the protocol stream and rebuilds them on the
 * other side. SerializePlasticException matches the exception against a fixed list of kinds and
 * writes a one-byte tag. It then writes that kind's fields using one of the nested serializer
 * classes. DeserializePlasticException reads the tag back through TypeAndVersion and sends the
 * rest of the stream to the matching Deserialize method. Each writer and its reader must consume
 * the same fields in the same order, because nothing in the stream marks where one field ends.
 */
using System;

using PlasticPipe5.Codice.CM.Common;
using PlasticPipe5.Codice.CM.Common.Merge;
using PlasticPipe5.Codice.CM.Common.Serialization;

using MethodVersion;

namespace PlasticPipe5.PlasticPipe.PlasticProtocol.Messages.Serialization
{
    internal static class PlasticExceptionSerialization
    {
        /// <summary>
        /// Version stored in the top three bits of the tag byte. DeserializeType rejects any tag
        /// whose top bits hold a different value, so changing this constant breaks reading of every
        /// tag already in the format.
        /// </summary>
        const byte TYPEANDVERSION_INITIALVERSION = 0;

        /// <summary>
        /// Writes the tag, then the body, for the first kind that matches. The `is` checks run top
        /// to bottom and each ends with `return`. A more derived exception type must therefore be
        /// tested before any type it derives from, or it would be tagged and written as the base
        /// kind.
        /// </summary>
        internal static void SerializePlasticException(Exception e, PlasticBinaryWriter writer)
        {
            // Protocol-level failures come first. Their bodies are raw bytes written by their own
            // serializers rather than a message key with arguments.
            if (e is MethodVersionNotSupportedException)
            {
                TypeAndVersion.SerializeVersionAndType(
                    TYPEANDVERSION_INITIALVERSION,
                    PlasticExceptionType.MethodVersionNotSupportedException,
                    writer);
                MethodVersionNotSupportedExceptionSerializer.Serialize(
                    e as MethodVersionNotSupportedException, writer);
                return;
            }

            if (e is MethodNotFoundException)
            {
                TypeAndVersion.SerializeVersionAndType(
                    TYPEANDVERSION_INITIALVERSION,
                    PlasticExceptionType.MethodNotFoundException,
                    writer);
                MethodNotFoundExceptionSerializer.Serialize(
                    e as MethodNotFoundException, writer);
                return;
            }

            if (e is CmCallContextChangeVersionNotSupportedException)
            {
                TypeAndVersion.SerializeVersionAndType(
                    TYPEANDVERSION_INITIALVERSION,
                    PlasticExceptionType.CallContextChangeVersionNotSupportedException,
                    writer);
                CmCallContextChangeVersionNotSupportedExceptionSerializer.Serialize(
                    e as CmCallContextChangeVersionNotSupportedException, writer);
                return;
            }

            if (e is CmCallContextMessageVersionNotSupportedException)
            {
                TypeAndVersion.SerializeVersionAndType(
                    TYPEANDVERSION_INITIALVERSION,
                    PlasticExceptionType.CmCallContextMessageVersionNotSupportedException,
                    writer);
                CmCallContextMessageVersionNotSupportedExceptionSerializer.Serialize(
                    e as CmCallContextMessageVersionNotSupportedException, writer);
                return;
            }

            // The path-security check comes before the ACL check, and the ACL check before plain
            // security. This ordering keeps the most specific tag when one of these types derives
            // from another.
            if (e is CmPathSecurityException)
            {
                TypeAndVersion.SerializeVersionAndType(
                    TYPEANDVERSION_INITIALVERSION,
                    PlasticExceptionType.CmPathSecurityException,
                    writer);
                CmPathSecurityExceptionSerializer.Serialize(
                    e as CmPathSecurityException, writer);
                return;
            }

            // The ACL kind carries permissions, a description and a repository id, so it gets its
            // own serializer instead of the base message-plus-arguments form.
            if (e is CmSecurityAclException)
            {
                TypeAndVersion.SerializeVersionAndType(
                    TYPEANDVERSION_INITIALVERSION,
                    PlasticExceptionType.CmSecurityAclException,
                    writer);
                CmSecurityAclExceptionSerializer.Serialize(
                    e as Codice.CM.Common.CmSecurityAclException, writer);
                return;
            }

            // Plain security failures carry no extra fields and reuse the base key-and-arguments
            // body.
            if (e is CmSecurityException)
            {
                TypeAndVersion.SerializeVersionAndType(
                    TYPEANDVERSION_INITIALVERSION,
                    PlasticExceptionType.CmSecurityException,
                    writer);
                BaseCmExceptionSerializer.Serialize(
                    e as Codice.CM.Common.CmException, writer);
                return;
            }

            if (e is CmItemLoadedTwiceOnTreeException)
            {
                TypeAndVersion.SerializeVersionAndType(
                    TYPEANDVERSION_INITIALVERSION,
                    PlasticExceptionType.CmItemLoadedTwiceOnTreeException,
                    writer);
                CmItemLoadedTwiceOnTreeExceptionSerializer.Serialize(
                    e as CmItemLoadedTwiceOnTreeException, writer);
                return;
            }

            if (e is CmRevisionLoadedTwiceOnTreeException)
            {
                TypeAndVersion.SerializeVersionAndType(
                    TYPEANDVERSION_INITIALVERSION,
                    PlasticExceptionType.CmRevisionLoadedTwiceOnTreeException,
                    writer);
                CmRevisionLoadedTwiceOnTreeExceptionSerializer.Serialize(
                    e as CmRevisionLoadedTwiceOnTreeException, writer);
                return;
            }

            // The authentication mismatch check comes before the plain authentication check near
            // the end, so a mismatch keeps its two working-mode bytes.
            if (e is CmAuthenticationMismatchException)
            {
                TypeAndVersion.SerializeVersionAndType(
                    TYPEANDVERSION_INITIALVERSION,
                    PlasticExceptionType.CmAuthenticationMismatchException,
                    writer);
                CmAuthenticationMismatchExceptionSerializer.Serialize(
                    e as CmAuthenticationMismatchException, writer);
                return;
            }

            // Unknown-user and invalid-password come before the general authentication check. They
            // also use the base body and are told apart only by their tags.
            if (e is CmUserUnknownException)
            {
                TypeAndVersion.SerializeVersionAndType(
                    TYPEANDVERSION_INITIALVERSION,
                    PlasticExceptionType.CmUserUnknownException,
                    writer);
                BaseCmExceptionSerializer.Serialize(
                    e as Codice.CM.Common.CmException, writer);
                return;
            }

            if (e is CmInvalidPasswordException)
            {
                TypeAndVersion.SerializeVersionAndType(
                    TYPEANDVERSION_INITIALVERSION,
                    PlasticExceptionType.CmInvalidPasswordException,
                    writer);
                BaseCmExceptionSerializer.Serialize(
                    e as Codice.CM.Common.CmException, writer);
                return;
            }

            if (e is CmAuthenticationException)
            {
                TypeAndVersion.SerializeVersionAndType(
                    TYPEANDVERSION_INITIALVERSION,
                    PlasticExceptionType.CmAuthenticationException,
                    writer);
                BaseCmExceptionSerializer.Serialize(
                    e as Codice.CM.Common.CmException, writer);
                return;
            }

            // Merge-needed and unresolvable-conflict have dedicated bodies: two strings for the
            // first, and an inner exception plus a conflict list for the second.
            if (e is CmMergeNeededException)
            {
                TypeAndVersion.SerializeVersionAndType(
                    TYPEANDVERSION_INITIALVERSION,
                    PlasticExceptionType.CmMergeNeededException,
                    writer);
                CmMergeNeededExceptionSerializer.Serialize(
                    e as CmMergeNeededException, writer);
                return;
            }

            if (e is CmConflictCannotBeResolvedException)
            {
                TypeAndVersion.SerializeVersionAndType(
                    TYPEANDVERSION_INITIALVERSION,
                    PlasticExceptionType.CmConflictCannotBeResolvedException,
                    writer);
                CmConflictCannotBeResolvedExceptionSerializer.Serialize(
                    e as CmConflictCannotBeResolvedException, writer);
                return;
            }

            // Any exception that matched none of the checks above is tagged as a plain CmException
            // and written with the base key-and-arguments body.
            TypeAndVersion.SerializeVersionAndType(
                TYPEANDVERSION_INITIALVERSION,
                PlasticExceptionType.CmException,
                writer);
            BaseCmExceptionSerializer.Serialize(
                e as Codice.CM.Common.CmException, writer);
        }

        /// <summary>
        /// Reads the tag byte and returns the rebuilt exception. All seven message-only kinds share
        /// one reader. A tag with no case, such as 14 or any value from 19 to 31, returns null and
        /// reads nothing past the tag byte.
        /// </summary>
        internal static Exception DeserializePlasticException(
            PlasticBinaryReader reader)
        {
            // This throws before the switch when the tag's top three bits are not the initial
            // version.
            PlasticExceptionType type = TypeAndVersion.DeserializeType(reader);

            switch (type)
            {
                // These tags all share the message-key-plus-string-list body, so one reader
                // handles them and the tag is passed along to pick the concrete type.
                case PlasticExceptionType.CmException:
                case PlasticExceptionType.CmSecurityException:
                case PlasticExceptionType.CmBeforeTriggerException:
                case PlasticExceptionType.CmAfterTriggerException:
                case PlasticExceptionType.CmAuthenticationException:
                case PlasticExceptionType.CmUserUnknownException:
                case PlasticExceptionType.CmInvalidPasswordException:
                    return DeserializeBasicCmException(type, reader);
                case PlasticExceptionType.CmItemLoadedTwiceOnTreeException:
                    return CmItemLoadedTwiceOnTreeExceptionSerializer.Deserialize(reader);
                case PlasticExceptionType.CmRevisionLoadedTwiceOnTreeException:
                    return CmRevisionLoadedTwiceOnTreeExceptionSerializer.Deserialize(reader);
                case PlasticExceptionType.CmSecurityAclException:
                    return CmSecurityAclExceptionSerializer.Deserialize(reader);
                case PlasticExceptionType.CmPathSecurityException:
                    return CmPathSecurityExceptionSerializer.Deserialize(reader);
                case PlasticExceptionType.CmAuthenticationMismatchException:
                    return CmAuthenticationMismatchExceptionSerializer.Deserialize(reader);
                case PlasticExceptionType.CmMergeNeededException:
                    return CmMergeNeededExceptionSerializer.Deserialize(reader);
                case PlasticExceptionType.CmConflictCannotBeResolvedException:
                    return CmConflictCannotBeResolvedExceptionSerializer.Deserialize(reader);
                case PlasticExceptionType.MethodVersionNotSupportedException:
                    return MethodVersionNotSupportedExceptionSerializer.Deserialize(reader);
                case PlasticExceptionType.MethodNotFoundException:
                    return MethodNotFoundExceptionSerializer.Deserialize(reader);
                case PlasticExceptionType.CallContextChangeVersionNotSupportedException:
                    return CmCallContextChangeVersionNotSupportedExceptionSerializer.Deserialize(reader);
                case PlasticExceptionType.CmCallContextMessageVersionNotSupportedException:
                    return CmCallContextMessageVersionNotSupportedExceptionSerializer.Deserialize(reader);
                // Callers must handle a null result here.
                default:
                    return null;
            }
        }

        /// <summary>
        /// Reads the shared body first, then builds the concrete type from the tag. The
        /// before-trigger and after-trigger tags come back as plain CmException because no separate
        /// type is constructed for them.
        /// </summary>
        private static Codice.CM.Common.CmException DeserializeBasicCmException(
            PlasticExceptionType type, PlasticBinaryReader reader)
        {
            string messageId;
            string [] paramList;

            // Both the key and the parameter list are read before the switch, so the stream
            // position is the same whichever type is built.
            BaseCmExceptionSerializer.Deserialize(reader, out messageId, out paramList);

            switch (type)
            {
                case PlasticExceptionType.CmException:
                case PlasticExceptionType.CmBeforeTriggerException:
                case PlasticExceptionType.CmAfterTriggerException:
                    return new Codice.CM.Common.CmException(messageId, paramList);
                case PlasticExceptionType.CmSecurityException:
                    return new Codice.CM.Common.CmSecurityException(messageId, paramList);
                case PlasticExceptionType.CmAuthenticationException:
                    return new Codice.CM.Common.CmAuthenticationException(messageId, paramList);
                // Unknown-user and invalid-password are built from a two-element object array
                // holding the key and the string array, not from the two separate arguments the
                // other cases use.
                case PlasticExceptionType.CmUserUnknownException:
                    return new Codice.CM.Common.CmUserUnknownException(
                        new object[] {
                            messageId,
                            paramList});
                case PlasticExceptionType.CmInvalidPasswordException:
                    return new Codice.CM.Common.CmInvalidPasswordException(
                        new object[] {
                            messageId,
                            paramList});
            }

            // This is reached only for a tag outside the seven passed in by
            // DeserializePlasticException, which never happens from that caller.
            return null;
        }

        // Messages exceptions

        private static class MethodVersionNotSupportedExceptionSerializer
        {
            /// <summary>
            /// Body is three bytes in order: lowest supported version, highest supported version,
            /// then the requested version that was refused.
            /// </summary>
            internal static void Serialize(
                MethodVersionNotSupportedException e, PlasticBinaryWriter writer)
            {
                writer.WriteByte(e.MinVersionSupported);
                writer.WriteByte(e.MaxVersionSupported);
                writer.WriteByte(e.VersionNotSupported);
            }

            /// <summary>
            /// The bytes are read in the same order Serialize wrote them. Swapping any two would
            /// silently exchange the version limits.
            /// </summary>
            internal static MethodVersionNotSupportedException Deserialize(
                PlasticBinaryReader reader)
            {
                byte minVersionSupported = reader.ReadByte();
                byte maxVersionSupported = reader.ReadByte();
                byte versionNotSupported = reader.ReadByte();

                return new MethodVersionNotSupportedException(
                    minVersionSupported, maxVersionSupported, versionNotSupported);
            }
        }

        /// <summary>
        /// Body is a single byte identifying the method that could not be found.
        /// </summary>
        private static class MethodNotFoundExceptionSerializer
        {
            internal static void Serialize(
                MethodNotFoundException e, PlasticBinaryWriter writer)
            {
                writer.WriteByte(e.MethodNotFound);
            }

            internal static MethodNotFoundException Deserialize(
                PlasticBinaryReader reader)
            {
                byte methodNotFound = reader.ReadByte();

                return new MethodNotFoundException(methodNotFound);
            }
        }

        /// <summary>
        /// Same three version bytes as the method-version body, preceded by one byte for the kind
        /// of call-context change.
        /// </summary>
        private static class CmCallContextChangeVersionNotSupportedExceptionSerializer
        {
            internal static void Serialize(
                CmCallContextChangeVersionNotSupportedException e,
                PlasticBinaryWriter writer)
            {
                // The change kind is narrowed to a byte, so a value above 255 would not survive
                // the round trip.
                writer.WriteByte((byte)e.Type);
                writer.WriteByte(e.MinVersionSupported);
                writer.WriteByte(e.MaxVersionSupported);
                writer.WriteByte(e.VersionNotSupported);
            }

            internal static CmCallContextChangeVersionNotSupportedException Deserialize(
                PlasticBinaryReader reader)
            {
                // Cast straight back from the byte, with no check that the value is a defined
                // ChangeInCallContext member.
                ChangeInCallContext type = (ChangeInCallContext)reader.ReadByte();
                byte minVersionSupported = reader.ReadByte();
                byte maxVersionSupported = reader.ReadByte();
                byte versionNotSupported = reader.ReadByte();

                return new CmCallContextChangeVersionNotSupportedException(
                    type, minVersionSupported, maxVersionSupported, versionNotSupported);
            }
        }

        /// <summary>
        /// Same three-byte layout as the method-version body, with no leading kind byte.
        /// </summary>
        private static class CmCallContextMessageVersionNotSupportedExceptionSerializer
        {
            internal static void Serialize(
                CmCallContextMessageVersionNotSupportedException e,
                PlasticBinaryWriter writer)
            {
                writer.WriteByte(e.MinVersionSupported);
                writer.WriteByte(e.MaxVersionSupported);
                writer.WriteByte(e.VersionNotSupported);
            }

            internal static CmCallContextMessageVersionNotSupportedException Deserialize(
                PlasticBinaryReader reader)
            {
                byte minVersionSupported =  reader.ReadByte();
                byte maxVersionSupported = reader.ReadByte();
                byte versionNotSupported = reader.ReadByte();

                return new CmCallContextMessageVersionNotSupportedException(
                    minVersionSupported, maxVersionSupported, versionNotSupported);
            }
        }

        // Codice.CM.Common.CmException serializers

        private static class BaseCmExceptionSerializer
        {
            /// <summary>
            /// Writes the message key, a 16-bit count, then each argument's ToString. Arguments
            /// therefore come back as strings whatever their original type: for example, arguments
            /// {"main", 5} are written as count 2, then "main", then "5".
            /// </summary>
            internal static void Serialize(
                Codice.CM.Common.CmException e, PlasticBinaryWriter writer)
            {
                writer.WriteString(e.KeyMessage);

                object[] args = e.GetExceptionArgsForSerialization();

                // A null argument array is written as count 0 with no strings following. The
                // reader then sees the same layout as an empty array.
                if (args == null)
                {
                    writer.WriteShort((short)0);
                    return;
                }

                // The count must be written before the strings, because the reader sizes its array
                // from it.
                writer.WriteShort((short)args.Length);

                for (int i = 0; i < args.Length; i++)
                    writer.WriteString(args[i].ToString());
            }

            /// <summary>
            /// Reads the key and the counted strings back into out parameters.
            /// DeserializeBasicCmException then picks the exception type to wrap them in.
            /// </summary>
            internal static void Deserialize(
                PlasticBinaryReader reader,
                out string messageId, out string[] paramList)
            {
                messageId = reader.ReadString();

                Int16 paramListLength = reader.ReadInt16();

                // A count of zero or less leaves the list null rather than empty. Both a null and
                // an empty argument array therefore come back as null.
                paramList = null;

                if (paramListLength > 0)
                {
                    paramList = new string[paramListLength];

                    for (int i = 0; i < paramListLength; i++)
                        paramList[i] = reader.ReadString();
                }
            }
        }

        /// <summary>
        /// Body is three strings: the item id in text form, then the two conflicting paths.
        /// </summary>
        private static class CmItemLoadedTwiceOnTreeExceptionSerializer
        {
            internal static void Serialize(
                CmItemLoadedTwiceOnTreeException e, PlasticBinaryWriter writer)
            {
                // The id is written as text, and the reader passes that text straight to the
                // constructor without converting it back to a number.
                writer.WriteString(e.ItemId.ToString());
                writer.WriteString(e.PathInConflict1);
                writer.WriteString(e.PathInConflict2);
            }

            internal static CmItemLoadedTwiceOnTreeException Deserialize(PlasticBinaryReader reader)
            {
                string itemId = reader.ReadString();
                string pathInConflict1 = reader.ReadString();
                string pathInConflict2 = reader.ReadString();

                return new CmItemLoadedTwiceOnTreeException(itemId, pathInConflict1, pathInConflict2);
            }
        }

        /// <summary>
        /// Body is the revision id and changeset id as 64-bit integers, then the two conflicting
        /// paths.
        /// </summary>
        private static class CmRevisionLoadedTwiceOnTreeExceptionSerializer
        {
            internal static void Serialize(
                CmRevisionLoadedTwiceOnTreeException e, PlasticBinaryWriter writer)
            {
                // The two longs come before the strings. The reader uses ReadInt64 twice first, so
                // this order must not change.
                writer.WriteLong(e.RevId);
                writer.WriteLong(e.ChangesetId);
                writer.WriteString(e.PathInConflict1);
                writer.WriteString(e.PathInConflict2);
            }

            internal static CmRevisionLoadedTwiceOnTreeException Deserialize(PlasticBinaryReader reader)
            {
                long revId = reader.ReadInt64();
                long changesetId = reader.ReadInt64();
                string pathInConflict1 = reader.ReadString();
                string pathInConflict2 = reader.ReadString();

                return new CmRevisionLoadedTwiceOnTreeException(
                    revId, changesetId, pathInConflict1, pathInConflict2);
            }
        }

        /// <summary>
        /// Body is the message key, the permissions string, the description string, and the
        /// repository id as a 64-bit integer, in that order.
        /// </summary>
        private static class CmSecurityAclExceptionSerializer
        {
            internal static void Serialize(
                Codice.CM.Common.CmSecurityAclException e, PlasticBinaryWriter writer)
            {
                writer.WriteString(e.KeyMessage);
                writer.WriteString(e.Permissions);
                writer.WriteString(e.SOTDescription);
                writer.WriteLong(e.RepId);
            }

            internal static Codice.CM.Common.CmSecurityAclException Deserialize(PlasticBinaryReader reader)
            {
                string messageId = reader.ReadString();
                string permissions = reader.ReadString();
                string soTdescription = reader.ReadString();
                long repId = reader.ReadInt64();

                return new Codice.CM.Common.CmSecurityAclException(
                    messageId, permissions, soTdescription, repId);
            }
        }

        /// <summary>
        /// Path-security uses exactly the same four-field layout as the ACL body. Only the tag byte
        /// tells the two apart on the wire.
        /// </summary>
        private static class CmPathSecurityExceptionSerializer
        {
            /// <summary>
            /// Writing is delegated to the ACL serializer, so any change to that layout changes
            /// this one too.
            /// </summary>
            internal static void Serialize(
                Codice.CM.Common.CmSecurityAclException e, PlasticBinaryWriter writer)
            {
                CmSecurityAclExceptionSerializer.Serialize(e, writer);
            }

            /// <summary>
            /// Reads the same four fields as the ACL reader and constructs a CmSecurityAclException
            /// from them.
            /// </summary>
            internal static Codice.CM.Common.CmSecurityAclException Deserialize(PlasticBinaryReader reader)
            {
                string messageId = reader.ReadString();
                string permissions = reader.ReadString();
                string soTdescription = reader.ReadString();
                long repId = reader.ReadInt64();

                return new Codice.CM.Common.CmSecurityAclException(
                    messageId, permissions, soTdescription, repId);
            }
        }

        /// <summary>
        /// Body is two bytes: the client's working mode, then the server's.
        /// </summary>
        private static class CmAuthenticationMismatchExceptionSerializer
        {
            internal static void Serialize(
                Codice.CM.Common.CmAuthenticationMismatchException e, PlasticBinaryWriter writer)
            {
                // Each mode is narrowed to a byte, so mode values must stay within 0 to 255 to
                // round-trip.
                writer.WriteByte((byte)e.ClientWorkingMode);
                writer.WriteByte((byte)e.ServerWorkingMode);
            }

            internal static Codice.CM.Common.CmAuthenticationMismatchException Deserialize(
                PlasticBinaryReader reader)
            {
                SEIDWorkingMode clientMode = (SEIDWorkingMode)reader.ReadByte();
                SEIDWorkingMode serverMode = (SEIDWorkingMode)reader.ReadByte();

                return new Codice.CM.Common.CmAuthenticationMismatchException(
                    clientMode, serverMode);
            }
        }

        /// <summary>
        /// Body is two strings taken from the exception's argument array. The reader treats them as
        /// the branch spec and the rebase conflicts text.
        /// </summary>
        private static class CmMergeNeededExceptionSerializer
        {
            internal static void Serialize(
                CmMergeNeededException e, PlasticBinaryWriter writer)
            {
                // At least two arguments are assumed. An argument that is not a string is written
                // through `as string`, which gives null for it.
                object[] args = e.GetExceptionArguments();
                writer.WriteString(args[0] as string);
                writer.WriteString(args[1] as string);
            }

            internal static CmMergeNeededException Deserialize(
                PlasticBinaryReader reader)
            {
                string branchSpec = reader.ReadString();
                string rebaseConflicts = reader.ReadString();

                return new CmMergeNeededException(branchSpec, rebaseConflicts);
            }
        }

        /// <summary>
        /// Body is a nested exception written by the general exception serializer, followed by a
        /// conflict list that holds exactly one conflict.
        /// </summary>
        private static class CmConflictCannotBeResolvedExceptionSerializer
        {
            internal static void Serialize(CmConflictCannotBeResolvedException e,
                PlasticBinaryWriter writer)
            {
                // The inner exception goes first, and Deserialize reads it first. Its length is
                // whatever ExceptionSerialization writes, so the conflict list starts right after
                // it.
                ExceptionSerialization.SerializeException(e.InnerException, writer);

                // The single conflict is wrapped in a one-element array so the array's own
                // Serialize and Deserialize format can be reused.
                MergeConflictArray conflicts = new MergeConflictArray();
                conflicts.Add(e.Conflict);
                conflicts.Serialize(writer);
            }

            internal static CmConflictCannotBeResolvedException Deserialize(
                PlasticBinaryReader reader)
            {
                Exception innerException = ExceptionSerialization.DeserializeException(reader);

                MergeConflictArray conflicts = new MergeConflictArray();
                conflicts.Deserialize(reader);

                // Only the first element is used. It goes through `as DirectoryConflict`, so a
                // conflict of another type arrives as null.
                return new CmConflictCannotBeResolvedException(
                    innerException, conflicts.Data[0] as DirectoryConflict);
            }
        }

        /// <summary>
        /// Handles the one-byte tag that starts every serialized exception: three high bits for the
        /// format version and five low bits for the kind.
        /// </summary>
        private static class TypeAndVersion
        {
            /// <summary>
            /// Writes the kind value as the whole byte. Every enum value is at most 18, below 32,
            /// so the top three bits are always zero and read back as the initial version 0. For
            /// example, CmConflictCannotBeResolvedException is written as 0x0D.
            /// </summary>
            internal static void SerializeVersionAndType(
                byte version,
                PlasticExceptionType type,
                PlasticBinaryWriter writer)
            {
                /*
                 * The serialization is done in the following way:
                 * 
                 * bits:
                 *  0xE0:   version flag
                 *  0x1F:   message type value
                 *  
                 *  - 3 bits: TypeAndVersion version
                 *           -Allow to change the way the TypeAndVersion is serialized
                 *           
                 *  - 5 bits: 32 different exceptions.
                 */

                writer.WriteByte((byte)type);
            }

            /// <summary>
            /// Splits the tag byte into version and kind. For 0x0D the version is 0x0D &gt;&gt; 5 =
            /// 0 and the kind is 0x0D &amp; 0x1F = 13. For 0x2D the version is 1 and the method
            /// throws.
            /// </summary>
            internal static PlasticExceptionType DeserializeType(PlasticBinaryReader reader)
            {
                // Read encoding byte
                byte typeVS = reader.ReadByte();

                byte version = (byte)(typeVS >> 5);

                // An unrecognised version stops reading with an exception here, because the layout
                // of the rest of the body could not be known.
                if (version != TYPEANDVERSION_INITIALVERSION)
                    throw new Exception(string.Format("CmExceptionType [{0}] is not supported", version));

                // Masking keeps only the low five bits, so the result is always between 0 and 31.
                // Values above 18 do not name an enum member and fall to the default case in
                // DeserializePlasticException.
                return (PlasticExceptionType)(byte)(typeVS & 0x1F);
            }
        }

        /// <summary>
        /// The numeric values are the kinds written on the wire and must fit in five bits (0 to
        /// 31). Renumbering a member changes how every existing serialized exception of that kind
        /// is read.
        /// </summary>
        private enum PlasticExceptionType : byte
        {
            CmException = 0,
            CmSecurityException = 1,
            CmBeforeTriggerException = 2,
            CmAfterTriggerException = 3,
            CmItemLoadedTwiceOnTreeException = 4,
            CmRevisionLoadedTwiceOnTreeException = 5,
            CmSecurityAclException = 6,
            CmPathSecurityException = 7,
            CmAuthenticationException = 8,
            CmAuthenticationMismatchException = 9,
            CmMergeNeededException = 10,
            CmUserUnknownException = 11,
            CmInvalidPasswordException = 12,
            CmConflictCannotBeResolvedException = 13,
            /// <summary>
            /// This value has no branch in either SerializePlasticException or
            /// DeserializePlasticException, so a tag of 14 is read back as null.
            /// </summary>
            CmServerCertificateException = 14,
            MethodVersionNotSupportedException = 15,
            MethodNotFoundException = 16,
            CallContextChangeVersionNotSupportedException = 17,
            CmCallContextMessageVersionNotSupportedException = 18
        }
    }
}
