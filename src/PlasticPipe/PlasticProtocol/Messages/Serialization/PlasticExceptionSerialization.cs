/*
 * Converts CmException instances to and from the binary wire format used by PlasticBinaryWriter
 * and PlasticBinaryReader. SerializeCmException picks the most specific known exception type. It
 * writes a version of 0 and a type tag through ExceptionTypeAndVersionSerialization, then writes
 * that type's fields with either BaseCmExceptionSerializer or one of the nested per-type
 * serializers. On the reading side, the tag is read first and TryDeserializeCmExceptionFromType
 * sends it to the matching reader, which must read fields in exactly the order its writer wrote
 * them. Tags outside the CmException family go to PlasticProtocolExceptionSerialization through
 * DeserializePlasticException, or make DeserializeCmException return null.
 */
using Codice.CM.Common;
using Codice.CM.Common.Merge;
using Codice.CM.Common.Serialization;

namespace PlasticPipe.PlasticProtocol.Messages.Serialization
{
    /// <summary>
    /// Each exception written here is one tag followed by a payload specific to its type. The tag
    /// written in SerializeCmException and the case that reads it back in
    /// TryDeserializeCmExceptionFromType must name the same PlasticExceptionType, so adding an
    /// exception type needs a branch on both sides.
    /// </summary>
    internal static class PlasticExceptionSerialization
    {
        /// <summary>
        /// Tests run in order and the first match returns, and an is test also matches derived
        /// types, so a type must be tested before any type it derives from.
        /// CmPathSecurityException, for instance, is a CmSecurityAclException, since its
        /// deserializer returns it as one. If the ACL test came first, a path exception would be
        /// tagged and read back as a plain ACL exception. An exception that matches none of the
        /// tests falls through to the generic CmException tag with only the base fields.
        /// </summary>
        internal static void SerializeCmException(
            CmException e,
            PlasticBinaryWriter writer)
        {
            if (e is CmPathSecurityException)
            {
                ExceptionTypeAndVersionSerialization.SerializeVersionAndType(
                    0,
                    PlasticExceptionType.CmPathSecurityException,
                    writer);

                // The as cast cannot give null here, because the is test just above has already
                // matched.
                CmPathSecurityExceptionSerializer.Serialize(e as CmPathSecurityException, writer);
                return;
            }

            if (e is CmSecurityAclException)
            {
                ExceptionTypeAndVersionSerialization.SerializeVersionAndType(
                    0,
                    PlasticExceptionType.CmSecurityAclException,
                    writer);

                CmSecurityAclExceptionSerializer.Serialize(e as CmSecurityAclException, writer);
                return;
            }

            // Reached only by security exceptions that are neither path nor ACL exceptions. They
            // carry nothing beyond the base message fields, so BaseCmExceptionSerializer is
            // enough, and the reader rebuilds them through CreateException.
            if (e is CmSecurityException)
            {
                ExceptionTypeAndVersionSerialization.SerializeVersionAndType(
                    0,
                    PlasticExceptionType.CmSecurityException,
                    writer);

                BaseCmExceptionSerializer.Serialize(e, writer);
                return;
            }

            if (e is CmBeforeTriggerException)
            {
                ExceptionTypeAndVersionSerialization.SerializeVersionAndType(
                    0,
                    PlasticExceptionType.CmBeforeTriggerException,
                    writer);

                BaseCmExceptionSerializer.Serialize(e, writer);
                return;
            }

            if (e is CmAfterTriggerException)
            {
                ExceptionTypeAndVersionSerialization.SerializeVersionAndType(
                    0,
                    PlasticExceptionType.CmAfterTriggerException,
                    writer);

                BaseCmExceptionSerializer.Serialize(e, writer);
                return;
            }

            if (e is CmItemLoadedTwiceOnTreeException)
            {
                ExceptionTypeAndVersionSerialization.SerializeVersionAndType(
                    0,
                    PlasticExceptionType.CmItemLoadedTwiceOnTreeException,
                    writer);

                CmItemLoadedTwiceOnTreeExceptionSerializer.Serialize(
                    e as CmItemLoadedTwiceOnTreeException,
                    writer);
                return;
            }

            if (e is CmRevisionLoadedTwiceOnTreeException)
            {
                ExceptionTypeAndVersionSerialization.SerializeVersionAndType(
                    0,
                    PlasticExceptionType.CmRevisionLoadedTwiceOnTreeException,
                    writer);

                CmRevisionLoadedTwiceOnTreeExceptionSerializer.Serialize(
                    e as CmRevisionLoadedTwiceOnTreeException,
                    writer);
                return;
            }

            if (e is CmAuthenticationMismatchException)
            {
                ExceptionTypeAndVersionSerialization.SerializeVersionAndType(
                    0,
                    PlasticExceptionType.CmAuthenticationMismatchException,
                    writer);

                CmAuthenticationMismatchExceptionSerializer.Serialize(
                    e as CmAuthenticationMismatchException,
                    writer);
                return;
            }

            if (e is CmUserUnknownException)
            {
                ExceptionTypeAndVersionSerialization.SerializeVersionAndType(
                    0,
                    PlasticExceptionType.CmUserUnknownException,
                    writer);

                BaseCmExceptionSerializer.Serialize(e, writer);
                return;
            }

            if (e is CmInvalidPasswordException)
            {
                ExceptionTypeAndVersionSerialization.SerializeVersionAndType(
                    0,
                    PlasticExceptionType.CmInvalidPasswordException,
                    writer);

                BaseCmExceptionSerializer.Serialize(e, writer);
                return;
            }

            if (e is CmTokenExpiredException)
            {
                ExceptionTypeAndVersionSerialization.SerializeVersionAndType(
                    0,
                    PlasticExceptionType.CmTokenExpiredException,
                    writer);

                BaseCmExceptionSerializer.Serialize(e, writer);
                return;
            }

            if (e is CmOidcStateAuthenticationPendingException)
            {
                ExceptionTypeAndVersionSerialization.SerializeVersionAndType(
                    0,
                    PlasticExceptionType.CmOidcStateAuthenticationPendingException,
                    writer);

                BaseCmExceptionSerializer.Serialize(e, writer);
                return;
            }

            if (e is CmSamlStateAuthenticationPendingException)
            {
                ExceptionTypeAndVersionSerialization.SerializeVersionAndType(
                    0,
                    PlasticExceptionType.CmSamlStateAuthenticationPendingException,
                    writer);

                BaseCmExceptionSerializer.Serialize(e, writer);
                return;
            }

            // Tested after the user-unknown, invalid-password, token-expired and pending-state
            // checks, so those keep their own tags when they derive from this type. Anything else
            // that matches here is read back as a plain CmAuthenticationException.
            if (e is CmAuthenticationException)
            {
                ExceptionTypeAndVersionSerialization.SerializeVersionAndType(
                    0,
                    PlasticExceptionType.CmAuthenticationException,
                    writer);

                BaseCmExceptionSerializer.Serialize(e, writer);
                return;
            }

            if (e is CmMergeNeededException)
            {
                ExceptionTypeAndVersionSerialization.SerializeVersionAndType(
                    0,
                    PlasticExceptionType.CmMergeNeededException,
                    writer);

                CmMergeNeededExceptionSerializer.Serialize(
                    e as CmMergeNeededException,
                    writer);

                return;
            }

            if (e is CmConflictCannotBeResolvedException)
            {
                ExceptionTypeAndVersionSerialization.SerializeVersionAndType(
                    0,
                    PlasticExceptionType.CmConflictCannotBeResolvedException,
                    writer);

                CmConflictCannotBeResolvedExceptionSerializer.Serialize(
                    e as CmConflictCannotBeResolvedException,
                    writer);

                return;
            }

            if (e is CmServerCertificateException)
            {
                ExceptionTypeAndVersionSerialization.SerializeVersionAndType(
                    0,
                    PlasticExceptionType.CmServerCertificateException,
                    writer);

                CmServerCertificateExceptionSerializer.Serialize(
                    e as CmServerCertificateException,
                    writer);

                return;
            }

            if (e is CmOrganizationMigratedException)
            {
                ExceptionTypeAndVersionSerialization.SerializeVersionAndType(
                    0,
                    PlasticExceptionType.CmOrganizationMigratedException,
                    writer);

                CmOrganizationMigratedExceptionSerializer.Serialize(
                    e as CmOrganizationMigratedException,
                    writer);
                return;
            }

            // Fallback for any CmException not matched above. It loses its concrete type and comes
            // back on the other side as a base CmException built from its message id, parameters
            // and default message.
            ExceptionTypeAndVersionSerialization.SerializeVersionAndType(
                0,
                PlasticExceptionType.CmException,
                writer);

            BaseCmExceptionSerializer.Serialize(e, writer);
        }

        /// <summary>
        /// Reads a tag and builds the exception it names. It returns a CmException when the tag
        /// belongs to that family; otherwise it passes the same tag and reader to
        /// PlasticProtocolExceptionSerialization along with protocolVersion, which none of this
        /// class's own readers use.
        /// </summary>
        internal static System.Exception DeserializePlasticException(
            PlasticBinaryReader reader,
            byte protocolVersion)
        {
            PlasticExceptionType type = ExceptionTypeAndVersionSerialization.DeserializeType(reader);
            if (TryDeserializeCmExceptionFromType(type, reader, out CmException cmException))
                return cmException;

            return PlasticProtocolExceptionSerialization.Deserialize(
                type,
                protocolVersion,
                reader);
        }

        /// <summary>
        /// Unlike DeserializePlasticException, this returns null for a tag outside the CmException
        /// family. The tag has still been read by then, so the reader is left just past it with
        /// that exception's payload unread.
        /// </summary>
        internal static CmException DeserializeCmException(PlasticBinaryReader reader)
        {
            PlasticExceptionType type = ExceptionTypeAndVersionSerialization.DeserializeType(reader);
            return TryDeserializeCmExceptionFromType(type, reader, out CmException ex) ? ex : null;
        }

        /// <summary>
        /// The ten tags in the first group are exactly those that SerializeCmException writes with
        /// BaseCmExceptionSerializer, so they share one reader. Every other known tag maps to the
        /// nested serializer that wrote it. For any other tag this returns false and sets ex to
        /// null without reading further.
        /// </summary>
        private static bool TryDeserializeCmExceptionFromType(
            PlasticExceptionType type,
            PlasticBinaryReader reader,
            out CmException ex)
        {
            switch (type)
            {
                case PlasticExceptionType.CmException:
                case PlasticExceptionType.CmSecurityException:
                case PlasticExceptionType.CmBeforeTriggerException:
                case PlasticExceptionType.CmAfterTriggerException:
                case PlasticExceptionType.CmAuthenticationException:
                case PlasticExceptionType.CmUserUnknownException:
                case PlasticExceptionType.CmInvalidPasswordException:
                case PlasticExceptionType.CmTokenExpiredException:
                case PlasticExceptionType.CmOidcStateAuthenticationPendingException:
                case PlasticExceptionType.CmSamlStateAuthenticationPendingException:
                    ex = DeserializeBasicCmException(type, reader); return true;
                case PlasticExceptionType.CmItemLoadedTwiceOnTreeException:
                    ex = CmItemLoadedTwiceOnTreeExceptionSerializer.Deserialize(reader); return true;
                case PlasticExceptionType.CmRevisionLoadedTwiceOnTreeException:
                    ex = CmRevisionLoadedTwiceOnTreeExceptionSerializer.Deserialize(reader); return true;
                case PlasticExceptionType.CmSecurityAclException:
                    ex = CmSecurityAclExceptionSerializer.Deserialize(reader); return true;
                case PlasticExceptionType.CmPathSecurityException:
                    ex = CmPathSecurityExceptionSerializer.Deserialize(reader); return true;
                case PlasticExceptionType.CmAuthenticationMismatchException:
                    ex = CmAuthenticationMismatchExceptionSerializer.Deserialize(reader); return true;
                case PlasticExceptionType.CmMergeNeededException:
                    ex = CmMergeNeededExceptionSerializer.Deserialize(reader); return true;
                case PlasticExceptionType.CmConflictCannotBeResolvedException:
                    ex = CmConflictCannotBeResolvedExceptionSerializer.Deserialize(reader); return true;
                case PlasticExceptionType.CmServerCertificateException:
                    ex = CmServerCertificateExceptionSerializer.Deserialize(reader); return true;
                case PlasticExceptionType.CmOrganizationMigratedException:
                    ex = CmOrganizationMigratedExceptionSerializer.Deserialize(reader); return true;
                default:
                    ex = null; return false;
            }
        }

        /// <summary>
        /// Reads the base message id, parameter list and default message, then builds the concrete
        /// type through CreateException. The default message is applied after construction. The
        /// null check only matters for a tag that CreateException has no case for, which the
        /// callers in this class never pass.
        /// </summary>
        private static CmException DeserializeBasicCmException(
            PlasticExceptionType type,
            PlasticBinaryReader reader)
        {
            BaseCmExceptionSerializer.Deserialize(
                reader,
                out string messageId,
                out object[] paramList,
                out string defaultMessage);

            CmException ex = CreateException(type, messageId, paramList);

            if (ex != null)
                ex.SetDefaultMessage(defaultMessage);

            return ex;
        }

        /// <summary>
        /// The first five types take both the message id and the parameters. The five
        /// authentication-related types after them are built from the parameters alone, so the
        /// message id read from the stream is dropped for those.
        /// </summary>
        private static CmException CreateException(
            PlasticExceptionType type,
            string messageId,
            object[] paramList)
        {
            switch (type)
            {
                case PlasticExceptionType.CmException:
                    return new CmException(messageId, paramList);
                case PlasticExceptionType.CmSecurityException:
                    return new CmSecurityException(messageId, paramList);
                case PlasticExceptionType.CmBeforeTriggerException:
                    return new CmBeforeTriggerException(messageId, paramList);
                case PlasticExceptionType.CmAfterTriggerException:
                    return new CmAfterTriggerException(messageId, paramList);
                case PlasticExceptionType.CmAuthenticationException:
                    return new CmAuthenticationException(messageId, paramList);
                case PlasticExceptionType.CmUserUnknownException:
                    return new CmUserUnknownException(paramList);
                case PlasticExceptionType.CmInvalidPasswordException:
                    return new CmInvalidPasswordException(paramList);
                case PlasticExceptionType.CmTokenExpiredException:
                    return new CmTokenExpiredException(paramList);
                case PlasticExceptionType.CmOidcStateAuthenticationPendingException:
                    return new CmOidcStateAuthenticationPendingException(paramList);
                case PlasticExceptionType.CmSamlStateAuthenticationPendingException:
                    return new CmSamlStateAuthenticationPendingException(paramList);
                default:
                    return null;
            }
        }

        /// <summary>
        /// Writes the item id as text through ToString and reads it back as a string for the
        /// constructor, followed by the two conflicting paths.
        /// </summary>
        private static class CmItemLoadedTwiceOnTreeExceptionSerializer
        {
            internal static void Serialize(
                CmItemLoadedTwiceOnTreeException e,
                PlasticBinaryWriter writer)
            {
                writer.WriteString(e.ItemId.ToString());
                writer.WriteString(e.PathInConflict1);
                writer.WriteString(e.PathInConflict2);
            }

            internal static CmItemLoadedTwiceOnTreeException Deserialize(
                PlasticBinaryReader reader)
            {
                string itemId = reader.ReadString();
                string pathInConflict1 = reader.ReadString();
                string pathInConflict2 = reader.ReadString();

                return new CmItemLoadedTwiceOnTreeException(
                    itemId, pathInConflict1, pathInConflict2);
            }
        }

        /// <summary>
        /// The layout is two Int64 values, revision id then changeset id, then the two paths.
        /// Deserialize reads them in that order; swapping either pair of reads would silently mix
        /// up two values of the same type.
        /// </summary>
        private static class CmRevisionLoadedTwiceOnTreeExceptionSerializer
        {
            internal static void Serialize(
                CmRevisionLoadedTwiceOnTreeException e,
                PlasticBinaryWriter writer)
            {
                writer.WriteInt64(e.RevId);
                writer.WriteInt64(e.ChangesetId);
                writer.WriteString(e.PathInConflict1);
                writer.WriteString(e.PathInConflict2);
            }

            internal static CmRevisionLoadedTwiceOnTreeException Deserialize(
                PlasticBinaryReader reader)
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
        /// Three strings, then the repository id split into its Id and DeprecatedModuleId as two
        /// UInt32 values, which Deserialize puts back together into a new RepId.
        /// </summary>
        private static class CmSecurityAclExceptionSerializer
        {
            internal static void Serialize(CmSecurityAclException e, PlasticBinaryWriter writer)
            {
                writer.WriteString(e.KeyMessage);
                writer.WriteString(e.Permissions);
                writer.WriteString(e.SOTDescription);
                writer.WriteUInt32(e.RepId.Id);
                writer.WriteUInt32(e.RepId.DeprecatedModuleId);
            }

            internal static CmSecurityAclException Deserialize(PlasticBinaryReader reader)
            {
                string keyMessage = reader.ReadString();
                string permissions = reader.ReadString();
                string sotDescription = reader.ReadString();
                uint repId = reader.ReadUInt32();
                uint repModuleId = reader.ReadUInt32();

                return new CmSecurityAclException(
                    keyMessage,
                    permissions,
                    sotDescription,
                    new RepId(repId, repModuleId));
            }
        }

        /// <summary>
        /// Shares the ACL exception's layout. Writing delegates to
        /// CmSecurityAclExceptionSerializer, and reading consumes the same five fields but builds a
        /// CmPathSecurityException.
        /// </summary>
        private static class CmPathSecurityExceptionSerializer
        {
            internal static void Serialize(CmSecurityAclException e, PlasticBinaryWriter writer)
            {
                CmSecurityAclExceptionSerializer.Serialize(e, writer);
            }

            internal static CmSecurityAclException Deserialize(PlasticBinaryReader reader)
            {
                // The key message is always the path exception's own, which its constructor sets.
                string keyMessage = reader.ReadString();
                // The key message above is read only to move the reader past it; the remaining
                // fields follow in the ACL writer's order.
                string permissions = reader.ReadString();
                string sotDescription = reader.ReadString();
                uint repId = reader.ReadUInt32();
                uint repModuleId = reader.ReadUInt32();

                return new CmPathSecurityException(
                    permissions,
                    sotDescription,
                    new RepId(repId, repModuleId));
            }
        }

        /// <summary>
        /// Each working mode travels as one byte and is cast back to SEIDWorkingMode, so a mode
        /// round-trips only while its numeric value fits in 0 to 255.
        /// </summary>
        private static class CmAuthenticationMismatchExceptionSerializer
        {
            internal static void Serialize(
                CmAuthenticationMismatchException e,
                PlasticBinaryWriter writer)
            {
                writer.WriteByte((byte)e.ClientWorkingMode);
                writer.WriteByte((byte)e.ServerWorkingMode);
            }

            internal static CmAuthenticationMismatchException Deserialize(PlasticBinaryReader reader)
            {
                SEIDWorkingMode clientWorkingMode = (SEIDWorkingMode)reader.ReadByte();
                SEIDWorkingMode serverWorkingMode = (SEIDWorkingMode)reader.ReadByte();

                return new CmAuthenticationMismatchException(clientWorkingMode, serverWorkingMode);
            }
        }

        /// <summary>
        /// Only the first two exception arguments are kept, each taken as a string. An argument of
        /// another type becomes null through the as cast, and the argument list must hold at least
        /// two entries or the indexing throws.
        /// </summary>
        private static class CmMergeNeededExceptionSerializer
        {
            internal static void Serialize(CmMergeNeededException e, PlasticBinaryWriter writer)
            {
                object[] paramList = e.GetExceptionArguments();

                writer.WriteString(paramList[0] as string);
                writer.WriteString(paramList[1] as string);
            }

            internal static CmMergeNeededException Deserialize(PlasticBinaryReader reader)
            {
                string item1 = reader.ReadString();
                string item2 = reader.ReadString();

                return new CmMergeNeededException(item1, item2);
            }
        }

        /// <summary>
        /// Writes the inner exception through the general ExceptionSerialization first, then the
        /// single conflict wrapped in a one-element MergeConflictArray. Reading follows the same
        /// order and uses the same false flag and SerializeHashInfo.Options.None, which must match
        /// on both sides for the array layout to line up.
        /// </summary>
        internal static class CmConflictCannotBeResolvedExceptionSerializer
        {
            internal static void Serialize(
                CmConflictCannotBeResolvedException e,
                PlasticBinaryWriter writer)
            {
                ExceptionSerialization.SerializeException(e.InnerException, writer);

                Codice.CM.Common.Serialization.MergeConflictArray conflicts =
                    new Codice.CM.Common.Serialization.MergeConflictArray();

                conflicts.Add(e.Conflict);

                Codice.CM.Common.Serialization.SerializeMergeResult.SerializeMergeConflictArray(
                    conflicts,
                    false,
                    SerializeHashInfo.Options.None,
                    writer);
            }

            internal static CmConflictCannotBeResolvedException Deserialize(PlasticBinaryReader reader)
            {
                System.Exception innerException = ExceptionSerialization.DeserializeException(reader);

                Codice.CM.Common.Serialization.MergeConflictArray conflicts =
                    Codice.CM.Common.Serialization.SerializeMergeResult.DeserializeMergeConflictArray(
                        false,
                        SerializeHashInfo.Options.None,
                        reader);

                // Only the first conflict in the array is used, and the as cast turns it into null
                // when it is not a DirectoryConflict.
                return new CmConflictCannotBeResolvedException(
                    innerException,
                    conflicts.Data[0] as DirectoryConflict);
            }
        }
    }
}
