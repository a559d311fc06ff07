/*
 * Converts repository queries and their typed result lists to and from a binary stream. Each
 * Serialize method is paired with a Deserialize method that must read exactly the fields its
 * partner writes, in the same order. A query travels as repository names, object name and type, a
 * recursive tree of conditions and predicates, and from version 1 its ordering and paging. A
 * result travels as an object-type byte, which the reader uses to pick a decoder, followed by a
 * type-specific list. Each list encoder defined here hands an SEID dictionary to a
 * SerializedObjectManager before writing its items and writes that dictionary after them, so
 * readers resolve owners last.
 */
using System;
using System.Collections;
using System.Collections.Generic;

using Codice.Utils;

using Codice.CM.Common.Serialization;
using Codice.CM.Common;
using Codice.CM.Common.Replication;

namespace PlasticPipe.PlasticProtocol.Messages.Serialization
{
    /// <summary>
    /// Holds no mutable state. The only fields are the constants at the end, and their values are
    /// part of the wire format, so changing any of them breaks reading data written by the other
    /// end.
    /// </summary>
    public static class QuerySerialization
    {
        /// <summary>
        /// Writes the query fields in a fixed order that DeserializeQuery reads back. Only the tail
        /// after the condition tree depends on version.
        /// </summary>
        public static void SerializeQuery(Query q, PlasticBinaryWriter writer, byte version)
        {
            // Repositories must be non-null here. The count goes first so the reader knows how
            // many strings follow.
            writer.WriteInt(q.Repositories.Count);

            foreach (string repName in q.Repositories)
            {
                // A null name becomes an empty string on the wire, and DeserializeQuery does not
                // turn it back into null, so a null entry round-trips as an empty string.
                if (repName == null)
                {
                    writer.WriteString(string.Empty);
                    continue;
                }

                writer.WriteString(repName);
            }

            // ObjectName follows the same null-to-empty rule, and the reader also keeps the empty
            // string as it is.
            if (q.ObjectName == null)
                writer.WriteString(string.Empty);
            else
                writer.WriteString(q.ObjectName);

            // The enum is narrowed to one byte, so EnumQueryObjectType values must stay within 0
            // to 255 to round-trip.
            writer.WriteByte((byte)q.ObjectType);

            // Writes the whole condition tree recursively. A null tree costs a single true flag.
            SerializeGenericCondition(q.Conditions, writer);

            // Ordering and paging travel from version 1.
            if (version < 1)
                return;

            // Unlike ObjectName, an empty order-by name is mapped back to null by the reader, so
            // null round-trips as null here.
            writer.WriteString(q.OrderByFieldName ?? string.Empty);
            writer.WriteByte((byte)q.OrderByFieldType);
            writer.WriteByte((byte)q.OrderByType);
            // Limit and Offset are unsigned 32-bit values written after the order-by fields, so a
            // version 0 peer never sees or expects them.
            writer.WriteUInt32(q.Limit);
            writer.WriteUInt32(q.Offset);
        }

        /// <summary>
        /// Mirror of SerializeQuery. Every read must match a write there in type and order, or all
        /// following fields are misaligned.
        /// </summary>
        public static Query DeserializeQuery(PlasticBinaryReader reader, byte version)
        {
            int repNum = reader.ReadInt32();

            Query result = new Query();
            // Repositories is rebuilt as a fresh ArrayList, so a count of 0 gives an empty list,
            // not null.
            result.Repositories = new ArrayList();

            for (int i = 0; i < repNum; i++)
            {
                result.Repositories.Add(reader.ReadString());
            }

            result.ObjectName = reader.ReadString();

            result.ObjectType = (EnumQueryObjectType)reader.ReadByte();

            result.Conditions = DeserializeGenericCondition(reader);

            // For version 0, the ordering and paging fields keep whatever defaults the Query
            // constructor sets, since the writer stopped before them.
            if (version < 1)
                return result;

            string orderByFieldName = reader.ReadString();
            // An empty string means no ordering. For example, a query with OrderByFieldName null
            // is written as an empty string and comes back as null.
            result.OrderByFieldName = orderByFieldName.Length == 0 ? null : orderByFieldName;
            result.OrderByFieldType = (EnumQueryAttributeType)reader.ReadByte();
            result.OrderByType = (OrderType)reader.ReadByte();
            result.Limit = reader.ReadUInt32();
            result.Offset = reader.ReadUInt32();
            return result;
        }

        /// <summary>
        /// Revision GUIDs from version 1, binary hashes from 4, xxHash128 from 5, SHA-256 from 6.
        /// </summary>
        static SerializeHashInfo.Options GetHashInfoOptions(byte version)
        {
            // Worked values: version 3 gives FailIfXxHash128OrNewer | FailIfSha256OrNewer, version
            // 4 adds UseBinary, version 5 drops the xxHash128 flag, and version 6 or later leaves
            // only UseBinary.
            SerializeHashInfo.Options hashOptions = SerializeHashInfo.Options.None;

            if (version >= 4)
                hashOptions |= SerializeHashInfo.Options.UseBinary;

            // The writer and reader each compute these flags from their own version argument and
            // pass them to the revision and realization serializers, so both ends must use the
            // same version.
            if (version < 5)
                hashOptions |= SerializeHashInfo.Options.FailIfXxHash128OrNewer;

            if (version < 6)
                hashOptions |= SerializeHashInfo.Options.FailIfSha256OrNewer;

            return hashOptions;
        }

        /// <summary>
        /// Called only from the Review branches, and only for version 2 and above there. Version 2
        /// selects the V2 options, and version 3 or later selects V3.
        /// </summary>
        static ReviewInfoSerialization.Options GetReviewOptions(byte version)
        {
            return version >= 3 ?
                ReviewInfoSerialization.QUERY_SERIALIZATION_V3 :
                ReviewInfoSerialization.QUERY_SERIALIZATION_V2;
        }

        /// <summary>
        /// Each node starts with a null flag. A non-null node then gets a tag byte: IS_CONDITION
        /// for a Condition, and IS_PREDICATE for anything else, which is cast to Predicate.
        /// </summary>
        static void SerializeGenericCondition(GenericCondition cond, PlasticBinaryWriter writer)
        {
            if (cond == null)
            {
                writer.WriteBool(true);
                return;
            }

            writer.WriteBool(false);

            // Condition is tested first, so every node that is not a Condition goes down the
            // predicate path.
            if (cond is Condition)
            {
                writer.WriteByte(IS_CONDITION);
                SerializeCondition((Condition)cond, writer);
                return;
            }
            else
            {
                writer.WriteByte(IS_PREDICATE);
                SerializePredicate((Predicate)cond, writer);
                return;
            }
        }

        /// <summary>
        /// Reads what SerializeGenericCondition writes. Mutual recursion with DeserializeCondition
        /// rebuilds nested groups to any depth the stream holds.
        /// </summary>
        static GenericCondition DeserializeGenericCondition(PlasticBinaryReader reader)
        {
            bool isNull = reader.ReadBoolean();

            if (isNull)
                return null;

            byte condType = reader.ReadByte();

            // Any tag other than IS_CONDITION, including unknown values, is decoded as a
            // predicate, so the tag set must stay in step with the writer.
            if (condType == IS_CONDITION)
            {
                return DeserializeCondition(reader);
            }
            else
            {
                return DeserializePredicate(reader);
            }
        }

        /// <summary>
        /// A Condition is a group: two flags, then its child nodes, then its operator strings.
        /// Children and operators carry separate counts, nothing here checks how the two counts
        /// relate, and the reader takes both from the stream.
        /// </summary>
        internal static void SerializeCondition(Condition cond, PlasticBinaryWriter writer)
        {
            writer.WriteBool(cond.IsParented);
            writer.WriteBool(cond.IsNegated);

            writer.WriteInt(cond.Conditions.Count);

            // Each child goes through SerializeGenericCondition, so a child may be null, a
            // predicate or another Condition, and nesting depth is bounded only by the call stack.
            foreach (GenericCondition orCond in cond.Conditions)
            {
                SerializeGenericCondition(orCond, writer);
            }

            // The operator list comes after all children, so the reader must finish every child
            // subtree before it reaches this count.
            writer.WriteInt(cond.Operators.Count);

            foreach (string op in cond.Operators)
            {
                writer.WriteString(op);
            }
        }

        /// <summary>
        /// Reads the layout written by SerializeCondition into new ArrayLists. A count of 0 gives
        /// an empty list rather than null.
        /// </summary>
        internal static Condition DeserializeCondition(PlasticBinaryReader reader)
        {
            Condition result = new Condition();

            result.IsParented = reader.ReadBoolean();
            result.IsNegated = reader.ReadBoolean();

            int numOfConds = reader.ReadInt32();

            result.Conditions = new ArrayList();

            for (int i = 0; i < numOfConds; i++)
            {
                result.Conditions.Add(DeserializeGenericCondition(reader));
            }

            // numOfConds is reused here for the operator count.
            numOfConds = reader.ReadInt32();

            result.Operators = new ArrayList();
            for (int i = 0; i < numOfConds; i++)
            {
                result.Operators.Add(reader.ReadString());
            }

            return result;
        }

        /// <summary>
        /// Predicate layout: two flags, the field name, the field type as one byte, the operator
        /// string, then the two operand values, either of which may be null.
        /// </summary>
        internal static void SerializePredicate(Predicate pred, PlasticBinaryWriter writer)
        {
            writer.WriteBool(pred.IsParented);
            writer.WriteBool(pred.IsNegated);

            writer.WriteString(pred.FieldName);
            writer.WriteByte((byte)pred.FieldType);
            writer.WriteString(pred.Operator);

            // Object1 is written before Object2 and read back in the same order. A null operand
            // costs a single flag.
            SerializePredicateValue(pred.Object1, writer);

            SerializePredicateValue(pred.Object2, writer);
        }

        internal static Predicate DeserializePredicate(PlasticBinaryReader reader)
        {
            // Built with null arguments, then filled field by field from the stream.
            Predicate result = new Predicate(null, null);

            result.IsParented = reader.ReadBoolean();
            result.IsNegated = reader.ReadBoolean();

            result.FieldName = reader.ReadString();
            // The writer narrowed FieldType to one byte, so it is read as a byte and cast back.
            result.FieldType = (EnumQueryAttributeType)reader.ReadByte();

            result.Operator = reader.ReadString();

            result.Object1 = DeserializePredicateValue(reader);
            result.Object2 = DeserializePredicateValue(reader);

            return result;
        }

        /// <summary>
        /// Writes three optional parts, each preceded by a null flag: the value itself, its
        /// QueryValue, then its SolvedValue. For example, a value holding only a string QueryValue
        /// is written as false, false, the IS_STRING tag and text, then true.
        /// </summary>
        internal static void SerializePredicateValue(PredicateValue pValue, PlasticBinaryWriter writer)
        {
            writer.WriteBool(pValue == null);

            if (pValue == null)
                return;

            writer.WriteBool(pValue.QueryValue == null);

            if (pValue.QueryValue != null)
            {
                SerializePredicateValueObject(pValue.QueryValue, writer);
            }

            writer.WriteBool(pValue.SolvedValue == null);

            if (pValue.SolvedValue != null)
            {
                SerializePredicateValueObject(pValue.SolvedValue, writer);
            }
        }

        /// <summary>
        /// Mirror of SerializePredicateValue. QueryValue goes to the constructor, and SolvedValue
        /// is assigned only when its flag says it is present.
        /// </summary>
        internal static PredicateValue DeserializePredicateValue(PlasticBinaryReader reader)
        {
            bool isNull = reader.ReadBoolean();

            if (isNull)
                return null;

            bool queryValueNull = reader.ReadBoolean();
            PredicateValue result;

            if (!queryValueNull)
            {
                // QueryValue is decoded before SolvedValue, matching the writer's order.
                result = new PredicateValue(
                    DeserializePredicateValueObject(reader));
            }
            else
            {
                result = new PredicateValue(null);
            }

            bool solvedValueNull = reader.ReadBoolean();

            if (!solvedValueNull)
            {
                result.SolvedValue = DeserializePredicateValueObject(reader);
            }

            return result;
        }

        /// <summary>
        /// Each supported value gets a one-byte type tag before its data: string, int, long, or
        /// DateTime written as its Ticks. Any other type throws, so a new value type needs a tag
        /// here and a matching branch in DeserializePredicateValueObject.
        /// </summary>
        internal static void SerializePredicateValueObject(
            object obj, PlasticBinaryWriter writer)
        {
            if (obj is string)
            {
                writer.WriteByte(IS_STRING);
                writer.WriteString((string)obj);
                return;
            }

            // A boxed int matches only the int test and a boxed long only the long test, so int
            // and long operands keep their exact type across the wire.
            if (obj is int)
            {
                writer.WriteByte(IS_INT);
                writer.WriteInt((int)obj);
                return;
            }

            if (obj is long)
            {
                writer.WriteByte(IS_LONG);
                writer.WriteLong((long)obj);
                return;
            }

            // Only Ticks are written, so DateTimeKind is not kept. The reader rebuilds the value
            // with new DateTime(ticks), which has Kind Unspecified.
            if (obj is DateTime)
            {
                writer.WriteByte(IS_DATE);
                writer.WriteLong(((DateTime)obj).Ticks);
                return;
            }

            // Both callers check for null before calling this method, so obj reaching this line is
            // a non-null value of an unsupported type.
            throw new Exception(string.Format(
                "Could not serialize object of type {0}",
                obj.GetType().ToString()));
        }

        /// <summary>
        /// Reads the tag, then the data for that tag. An unknown tag returns null after consuming
        /// only the tag byte.
        /// </summary>
        internal static object DeserializePredicateValueObject(
            PlasticBinaryReader reader)
        {
            byte objType = reader.ReadByte();

            if (objType == IS_STRING) return reader.ReadString();

            if (objType == IS_LONG) return reader.ReadInt64();

            if (objType == IS_INT) return reader.ReadInt32();

            if (objType == IS_DATE) return new DateTime(reader.ReadInt64());

            return null;
        }

        /// <summary>
        /// Writes the object-type byte, then the result in the format for that type.
        /// DeserializeQueryResult reads the byte to choose the same format. result may be an
        /// ArrayList or a List&lt;T&gt;, or, for Revision, Changeset and Marker, the matching array
        /// wrapper.
        /// </summary>
        public static void SerializeQueryResult(object result, 
            PlasticBinaryWriter writer, EnumQueryObjectType type, byte version)
        {
            writer.WriteByte((byte)type);

            if (type == EnumQueryObjectType.Revision)
            {
                // Revision results are normalized to a List<RevisionInfo>. A RevisionInfoArray is
                // unwrapped, null stays null, and an ArrayList or List<RevisionInfo> is copied
                // through ConvertToArray.
                List<RevisionInfo> revisions = result is RevisionInfoArray ?
                    ((RevisionInfoArray)result).Data :
                    result == null ? null : new List<RevisionInfo>(ConvertToArray<RevisionInfo>(result));

                // The boolean and the hash options both come from version, and
                // DeserializeQueryResult constructs its RevisionInfoArray with the same two
                // expressions.
                new RevisionInfoArray(revisions, version >= 1, GetHashInfoOptions(version)).Serialize(writer);
                return;
            }

            // Changeset and Marker results must already be their wrapper types, because these
            // casts throw InvalidCastException for anything else.
            if (type == EnumQueryObjectType.Changeset)
            {
                ((ChangesetExtendedInfoArray)result).Serialize(writer);
                return;
            }

            if (type == EnumQueryObjectType.Marker)
            {
                ((MarkerExtendedInfoArray)result).Serialize(writer);
                return;
            }

            // This branch and the later ones go through ConvertToArray, which accepts an ArrayList
            // or a List<T> of the element type and returns null for any other shape.
            if (type == EnumQueryObjectType.Branch)
            {
                ObjectSerialization.SerializeBranchInfoArray(
                    ConvertToArray<BranchInfo>(result), writer, true);
                return;
            }

            if (type == EnumQueryObjectType.AttributeEntity)
            {
                SerializeAttributeInfoArray(
                    ConvertToArray<AttributeInfo>(result), writer);
                return;
            }

            if (type == EnumQueryObjectType.Attribute)
            {
                ObjectSerialization.SerializeAttributeRealizationInfoArray(
                    ConvertToArray<AttributeRealizationInfo>(result), writer);
                return;
            }

            if (type == EnumQueryObjectType.LinkEntity)
            {
                ObjectSerialization.SerializeLinkInfoArray(
                    ConvertToArray<LinkInfo>(result), writer);
                return;
            }

            if (type == EnumQueryObjectType.Link)
            {
                SerializeLinkRealizationInfoArray(
                    ConvertToArray<LinkRealizationInfo>(result), writer);
                return;
            }

            if (type == EnumQueryObjectType.Merge)
            {
                SerializeMergeLinkRealizationInfoArray(
                    ConvertToArray<MergeLinkRealizationInfo>(result), writer);
                return;
            }

            if (type == EnumQueryObjectType.Shelve)
            {
                ObjectSerialization.SerializeChangesetInfoArray(
                    ConvertToArray<ChangesetInfo>(result), writer);
                return;
            }

            if (type == EnumQueryObjectType.User)
            {
                SerializedSecurityObjectManager.SerializeSEIDArray(
                    ConvertToArray<SEID>(result), writer);
                return;
            }

            // Removed and moved realizations carry directory revisions, so they take the version's
            // hash options just as Revision does.
            if (type == EnumQueryObjectType.RemovedRealization)
            {
                SerializeRemovedRealizationInfoArray(
                    ConvertToArray<RemovedRealizationInfo>(result), GetHashInfoOptions(version), writer);
                return;
            }

            if (type == EnumQueryObjectType.MoveRealization)
            {
                SerializeMoveRealizationInfoArray(
                    ConvertToArray<MoveRealizationInfo>(result), GetHashInfoOptions(version), writer);
                return;
            }

            if (type == EnumQueryObjectType.ReplicationLog)
            {
                SerializeReplicationLogEntryInfoArray(
                    ConvertToArray<ReplicationLogEntryInfo>(result), writer);
                return;
            }

            if (type == EnumQueryObjectType.ReplicationSource)
            {
                ObjectSerialization.SerializeReplicationSourceInfoArray(
                    ConvertToArray<ReplicationSourceInfo>(result), writer);
                return;
            }

            // Version 2 and up use the review list serializer with V2 or V3 options. Versions 0
            // and 1 use the older per-item format in SerializeReviewInfoArray.
            if (type == EnumQueryObjectType.Review)
            {
                if (version >= 2)
                    ReviewInfoListSerialization.Serialize(
                        ConvertToArray<ReviewInfo>(result), writer, GetReviewOptions(version));
                else
                    SerializeReviewInfoArray(ConvertToArray<ReviewInfo>(result), writer);
            }

            // These last branches have no return, but each tests a different type, so at most one
            // runs. A type no branch matches has nothing written after its type byte.
            if (type == EnumQueryObjectType.ReviewComment)
            {
                SerializeReviewCommentInfoArray(ConvertToArray<ReviewCommentInfo>(result), writer);
            }

            if (type == EnumQueryObjectType.SecuredPath)
            {
                SerializeExtendedSecuredPathInfoArray(ConvertToArray<ExtendedSecuredPathInfo>(result), writer);
            }
        }

        /// <summary>
        /// ArrayList.ToArray(typeof(T)) builds a T[] and throws InvalidCastException if any element
        /// is not a T. A List&lt;T&gt; is copied to a new array, and anything else, including null,
        /// gives null.
        /// </summary>
        static T[] ConvertToArray<T>(object list)
        {
            if (list is ArrayList)
                return (T[])(list as ArrayList).ToArray(typeof(T));

            if (list is System.Collections.Generic.List<T>)
            {
                return (list as System.Collections.Generic.List<T>).ToArray();
            }

            return null;
        }

        /// <summary>
        /// Reads the type byte and dispatches to the decoder that matches SerializeQueryResult.
        /// Revision, Changeset and Marker come back as their wrapper types, and the other types as
        /// an ArrayList.
        /// </summary>
        public static object DeserializeQueryResult(PlasticBinaryReader reader, byte version)
        {
            EnumQueryObjectType objectType = (EnumQueryObjectType)reader.ReadByte();

            if (objectType == EnumQueryObjectType.Revision)
            {
                // Constructed empty and filled by Deserialize, using the same version-derived
                // arguments as the writer.
                RevisionInfoArray result = new RevisionInfoArray(
                    null, version >= 1, GetHashInfoOptions(version));
                result.Deserialize(reader);
                return result;
            }

            if (objectType == EnumQueryObjectType.Changeset)
            {
                ChangesetExtendedInfoArray result = new ChangesetExtendedInfoArray(null);
                result.Deserialize(reader);
                return result;
            }

            if (objectType == EnumQueryObjectType.Marker)
            {
                MarkerExtendedInfoArray result = new MarkerExtendedInfoArray(null);
                result.Deserialize(reader);
                return result;
            }

            if (objectType == EnumQueryObjectType.Branch)
            {
                // Array results are wrapped in an ArrayList, which is a shape SerializeQueryResult
                // accepts through ConvertToArray, so a decoded result can be written again
                // unchanged.
                return new ArrayList(
                    ObjectSerialization.DeserializeBranchInfoArray(reader));
            }

            if (objectType == EnumQueryObjectType.AttributeEntity)
            {
                return new ArrayList(DeserializeAttributeInfoArray(reader));
            }

            if (objectType == EnumQueryObjectType.Attribute)
            {
                return new ArrayList(
                    ObjectSerialization.DeserializeAttributeRealizationInfoArray(
                    reader));
            }

            if (objectType == EnumQueryObjectType.LinkEntity)
            {
                return new ArrayList(
                    ObjectSerialization.DeserializeLinkInfoArray(reader));
            }

            if (objectType == EnumQueryObjectType.Link)
            {
                return new ArrayList(DeserializeLinkRealizationInfoArray(reader));
            }

            if (objectType == EnumQueryObjectType.Merge)
            {
                return new ArrayList(DeserializeMergeLinkRealizationInfoArray(reader));
            }

            if (objectType == EnumQueryObjectType.Shelve)
            {
                return new ArrayList(ObjectSerialization.DeserializeChangesetInfoArray(reader));
            }

            if (objectType == EnumQueryObjectType.User)
            {
                return new ArrayList(
                    SerializedSecurityObjectManager.DeserializeSEIDArray(reader));
            }

            if (objectType == EnumQueryObjectType.RemovedRealization)
            {
                // Hash options again come from version, matching the writer's GetHashInfoOptions
                // call for this type.
                return new ArrayList(DeserializeRemovedRealizationInfoArray(GetHashInfoOptions(version), reader));
            }

            if (objectType == EnumQueryObjectType.MoveRealization)
            {
                return new ArrayList(DeserializeMoveRealizationInfoArray(GetHashInfoOptions(version), reader));
            }

            if (objectType == EnumQueryObjectType.ReplicationLog)
            {
                return new ArrayList(DeserializeReplicationLogEntryInfoArray(reader));
            }

            if (objectType == EnumQueryObjectType.ReplicationSource)
            {
                return new ArrayList(
                    ObjectSerialization.DeserializeReplicationSourceInfoArray(reader));
            }

            if (objectType == EnumQueryObjectType.Review)
            {
                // Must mirror the writer's version split exactly: version 2 and up use the list
                // format, and lower versions use the per-item array.
                if (version >= 2)
                    return new ArrayList(ReviewInfoListSerialization.Deserialize(
                        reader, GetReviewOptions(version)));

                return new ArrayList(DeserializeReviewInfoArray(reader));
            }

            if (objectType == EnumQueryObjectType.ReviewComment)
            {
                return new ArrayList(DeserializeReviewCommentInfoArray(reader));
            }

            if (objectType == EnumQueryObjectType.SecuredPath)
            {
                return new ArrayList(DeserializeExtendedSecuredPathInfoArray(reader));
            }


            // An unrecognized type byte yields null, and nothing after that byte is read.
            return null;
        }

        /// <summary>
        /// Writes the count, then each item through a manager that holds seidHash, then seidHash
        /// itself. The dictionary is handed over before the items and written only after them, and
        /// DeserializeAttributeInfoArray reads it at that same point before resolving owners.
        /// </summary>
        public static void SerializeAttributeInfoArray(AttributeInfo[] attInfos,
           PlasticBinaryWriter writer)
        {
            var seidHash = new Dictionary<SEID, short>();

            SerializedObjectManager manager = new SerializedObjectManager(
                seidHash, true, true);

            writer.WriteInt(attInfos.Length);

            for (int i = 0; i < attInfos.Length; i++)
            {
                manager.SerializeAttributeInfo(attInfos[i], writer);
            }

            SerializationHelper helper = new SerializationHelper();

            helper.SerializeSEIDHashtable(seidHash, writer);
        }

        /// <summary>
        /// Reads count items, then the SEID table, then replaces each item's Owner through
        /// ResolveSEIDField. This manager gets no dictionary because owners are resolved against
        /// the table read afterwards.
        /// </summary>
        public static AttributeInfo[] DeserializeAttributeInfoArray(
            PlasticBinaryReader reader)
        {
            SerializedObjectManager manager =
                new SerializedObjectManager(null, true, true);

            int count = reader.ReadInt32();

            System.Collections.Generic.List<AttributeInfo> attInfoList =
                new System.Collections.Generic.List<AttributeInfo>();
            for (int i = 0; i < count; i++)
            {
                // The as cast yields null if the manager returns another type, and the owner pass
                // below skips null entries.
                attInfoList.Add(manager.DeserializeAttributeInfo(reader)
                    as AttributeInfo);
            }
            AttributeInfo[] attInfos = attInfoList.ToArray();

            SerializationHelper helper = new SerializationHelper();

            // This is the table written by SerializeSEIDHashtable after all items, so it can only
            // be read once every item has been decoded.
            SEID[] seidArray = SerializedSecurityObjectManager.DeserializeSEIDArray(reader);

            for (int i = 0; i < count; i++)
            {
                if (attInfos[i] == null)
                    continue;

                attInfos[i].Owner = helper.ResolveSEIDField(
                    attInfos[i].Owner, seidArray);
            }

            return attInfos;
        }

        /// <summary>
        /// Same owner-table layout as the attribute array, with each link encoded by
        /// SerializeLinkRealizationInfo.
        /// </summary>
        public static void SerializeLinkRealizationInfoArray(
            LinkRealizationInfo[] lnkInfos, PlasticBinaryWriter writer)
        {
            var seidHash = new Dictionary<SEID, short>();

            SerializedObjectManager manager = new SerializedObjectManager(
                seidHash, true, true);

            writer.WriteInt(lnkInfos.Length);

            for (int i = 0; i < lnkInfos.Length; i++)
            {
                SerializeLinkRealizationInfo(manager, lnkInfos[i], writer);
            }

            SerializationHelper helper = new SerializationHelper();

            helper.SerializeSEIDHashtable(seidHash, writer);
        }

        public static LinkRealizationInfo[] DeserializeLinkRealizationInfoArray(
            PlasticBinaryReader reader)
        {
            SerializedObjectManager manager =
                new SerializedObjectManager(null, true, true);

            int count = reader.ReadInt32();

            System.Collections.Generic.List<LinkRealizationInfo> lnkInfoList =
                new System.Collections.Generic.List<LinkRealizationInfo>();
            for (int i = 0; i < count; i++)
            {
                lnkInfoList.Add(DeserializeLinkRealizationInfo(manager, reader));
            }
            LinkRealizationInfo[] lnkInfos = lnkInfoList.ToArray();

            SerializationHelper helper = new SerializationHelper();

            SEID[] seidArray = SerializedSecurityObjectManager.DeserializeSEIDArray(reader);

            // Three owners are resolved per link: the link's own, and those of its source and
            // destination objects, which the per-item reader always creates for a non-null link.
            for (int i = 0; i < count; i++)
            {
                if (lnkInfos[i] == null)
                    continue;

                lnkInfos[i].Owner = helper.ResolveSEIDField(
                    lnkInfos[i].Owner, seidArray);
                lnkInfos[i].SourceObject.Owner = helper.ResolveSEIDField(
                    lnkInfos[i].SourceObject.Owner, seidArray);
                lnkInfos[i].DestinationObject.Owner = helper.ResolveSEIDField(
                    lnkInfos[i].DestinationObject.Owner, seidArray);
            }

            return lnkInfos;
        }

        /// <summary>
        /// Same owner-table layout. Merge links encode their endpoint objects through
        /// SecurityHandlerMessagesSerialization, and only the link's own Owner is resolved
        /// afterwards.
        /// </summary>
        public static void SerializeMergeLinkRealizationInfoArray(
            MergeLinkRealizationInfo[] mergeLinks, PlasticBinaryWriter writer)
        {
            var seidHash = new Dictionary<SEID, short>();

            SerializedObjectManager manager = new SerializedObjectManager(
                seidHash, true, true);

            writer.WriteInt(mergeLinks.Length);

            for (int i = 0; i < mergeLinks.Length; i++)
            {
                SerializeMergeLinkRealizationInfo(manager, mergeLinks[i], writer);
            }

            SerializationHelper helper = new SerializationHelper();

            helper.SerializeSEIDHashtable(seidHash, writer);
        }

        public static MergeLinkRealizationInfo[] DeserializeMergeLinkRealizationInfoArray(
            PlasticBinaryReader reader)
        {
            SerializedObjectManager manager =
                new SerializedObjectManager(null, true, true);

            int count = reader.ReadInt32();

            System.Collections.Generic.List<MergeLinkRealizationInfo> mergeLinkList =
                new System.Collections.Generic.List<MergeLinkRealizationInfo>();
            for (int i = 0; i < count; i++)
            {
                mergeLinkList.Add(DeserializeMergeLinkRealizationInfo(manager, reader));
            }
            MergeLinkRealizationInfo[] mergeLinks = mergeLinkList.ToArray();

            SerializationHelper helper = new SerializationHelper();

            SEID[] seidArray = SerializedSecurityObjectManager.DeserializeSEIDArray(reader);

            for (int i = 0; i < count; i++)
            {
                if (mergeLinks[i] == null)
                    continue;

                // The owners of SourceObject, DestinationObject and BaseObject are left as
                // SecurityHandlerMessagesSerialization read them.
                mergeLinks[i].Owner = helper.ResolveSEIDField(
                    mergeLinks[i].Owner, seidArray);
            }

            return mergeLinks;
        }

        /// <summary>
        /// The count is written before the manager is created. The order makes no difference
        /// because the constructor is never given the writer. hashOptions reach each item's
        /// directory revision.
        /// </summary>
        public static void SerializeRemovedRealizationInfoArray(
            RemovedRealizationInfo[] remInfos, SerializeHashInfo.Options hashOptions, PlasticBinaryWriter writer)
        {
            writer.WriteInt(remInfos.Length);

            var seidHash = new Dictionary<SEID, short>();

            SerializedObjectManager manager = new SerializedObjectManager(
                seidHash, true, true);

            for (int i = 0; i < remInfos.Length; i++)
            {
                SerializeRemovedRealizationInfo(manager, remInfos[i], hashOptions, writer);
            }

            SerializationHelper helper = new SerializationHelper();

            helper.SerializeSEIDHashtable(seidHash, writer);
        }

        public static RemovedRealizationInfo[] DeserializeRemovedRealizationInfoArray(
            SerializeHashInfo.Options hashOptions, PlasticBinaryReader reader)
        {
            int count = reader.ReadInt32();

            SerializedObjectManager manager =
                new SerializedObjectManager(null, true, true);

            System.Collections.Generic.List<RemovedRealizationInfo> remInfoList =
                new System.Collections.Generic.List<RemovedRealizationInfo>();
            for (int i = 0; i < count; i++)
            {
                remInfoList.Add(DeserializeRemovedRealizationInfo(manager, hashOptions, reader));
            }
            RemovedRealizationInfo[] remInfos = remInfoList.ToArray();

            SerializationHelper helper = new SerializationHelper();

            SEID[] seidArray = SerializedSecurityObjectManager.DeserializeSEIDArray(reader);

            for (int i = 0; i < count; i++)
            {
                if (remInfos[i] == null)
                    continue;

                // The realization's Owner and its directory revision's Owner are both resolved
                // against the same table.
                remInfos[i].Owner = helper.ResolveSEIDField(
                    remInfos[i].Owner, seidArray);
                remInfos[i].DirRev.Owner = helper.ResolveSEIDField(
                    remInfos[i].DirRev.Owner, seidArray);
            }

            return remInfos;
        }

        /// <summary>
        /// Same layout as removed realizations, but with a source and a destination directory
        /// revision and path per item.
        /// </summary>
        public static void SerializeMoveRealizationInfoArray(
            MoveRealizationInfo[] mvInfos, SerializeHashInfo.Options hashOptions, PlasticBinaryWriter writer)
        {
            writer.WriteInt(mvInfos.Length);

            var seidHash = new Dictionary<SEID, short>();

            SerializedObjectManager manager = new SerializedObjectManager(
                seidHash, true, true);

            for (int i = 0; i < mvInfos.Length; i++)
            {
                SerializeMoveRealizationInfo(manager, mvInfos[i], hashOptions, writer);
            }

            SerializationHelper helper = new SerializationHelper();

            helper.SerializeSEIDHashtable(seidHash, writer);
        }

        public static MoveRealizationInfo[] DeserializeMoveRealizationInfoArray(
            SerializeHashInfo.Options hashOptions, PlasticBinaryReader reader)
        {
            int count = reader.ReadInt32();

            SerializedObjectManager manager =
                new SerializedObjectManager(null, true, true);

            System.Collections.Generic.List<MoveRealizationInfo> mvInfoList =
                new System.Collections.Generic.List<MoveRealizationInfo>();
            for (int i = 0; i < count; i++)
            {
                mvInfoList.Add(DeserializeMoveRealizationInfo(manager, hashOptions, reader));
            }
            MoveRealizationInfo[] mvInfos = mvInfoList.ToArray();

            SerializationHelper helper = new SerializationHelper();

            SEID[] seidArray = SerializedSecurityObjectManager.DeserializeSEIDArray(reader);

            for (int i = 0; i < count; i++)
            {
                if (mvInfos[i] == null)
                    continue;

                // Three owners are resolved per move: the realization's own, and those of its
                // source and destination directory revisions.
                mvInfos[i].Owner = helper.ResolveSEIDField(
                    mvInfos[i].Owner, seidArray);
                mvInfos[i].SrcDirRev.Owner = helper.ResolveSEIDField(
                    mvInfos[i].SrcDirRev.Owner, seidArray);
                mvInfos[i].DstDirRev.Owner = helper.ResolveSEIDField(
                    mvInfos[i].DstDirRev.Owner, seidArray);
            }

            return mvInfos;
        }

        /// <summary>
        /// Same owner-table layout. Each entry stores its owner as a short index from
        /// manager.GetSeidIndex instead of going through the manager's object writers.
        /// </summary>
        public static void SerializeReplicationLogEntryInfoArray(
           ReplicationLogEntryInfo[] logInfos, PlasticBinaryWriter writer)
        {
            var seidHash = new Dictionary<SEID, short>();

            SerializedObjectManager manager = new SerializedObjectManager(
                seidHash, true, true);

            writer.WriteInt(logInfos.Length);

            for (int i = 0; i < logInfos.Length; i++)
            {
                SerializeReplicationLogEntryInfo(manager, logInfos[i], writer);
            }

            SerializationHelper helper = new SerializationHelper();

            helper.SerializeSEIDHashtable(seidHash, writer);
        }

        public static ReplicationLogEntryInfo[] DeserializeReplicationLogEntryInfoArray(
            PlasticBinaryReader reader)
        {
            int count = reader.ReadInt32();

            SerializedObjectManager manager =
                new SerializedObjectManager(null, true, true);

            System.Collections.Generic.List<ReplicationLogEntryInfo> logInfoList =
                new System.Collections.Generic.List<ReplicationLogEntryInfo>();
            for (int i = 0; i < count; i++)
            {
                logInfoList.Add(DeserializeReplicationLogEntryInfo(manager, reader));
            }
            ReplicationLogEntryInfo[] logInfos = logInfoList.ToArray();

            SerializationHelper helper = new SerializationHelper();

            SEID[] seidArray = SerializedSecurityObjectManager.DeserializeSEIDArray(reader);

            for (int i = 0; i < count; i++)
            {
                // Owner is also skipped when null, because the per-item reader sets it only when
                // the stored index is not NULL_SEID_INDEX.
                if (logInfos[i] == null || logInfos[i].Owner == null)
                    continue;

                logInfos[i].Owner = helper.ResolveSEIDField(
                    logInfos[i].Owner, seidArray);
            }

            return logInfos;
        }

        /// <summary>
        /// Pre-version-2 review format. Each review is written by ReviewInfoSerialization with the
        /// V0/V1 options and seidHash passed in directly, and the table follows the reviews.
        /// </summary>
        public static void SerializeReviewInfoArray(
            ReviewInfo[] rvwInfos, PlasticBinaryWriter writer)
        {
            var seidHash = new Dictionary<SEID, short>();

            SerializedObjectManager manager = new SerializedObjectManager(
                seidHash, true, true);

            writer.WriteInt(rvwInfos.Length);

            for (int i = 0; i < rvwInfos.Length; i++)
            {
                ReviewInfoSerialization.Serialize(
                    rvwInfos[i], writer, ReviewInfoSerialization.QUERY_SERIALIZATION_V0_AND_V1, seidHash);
            }

            SerializationHelper helper = new SerializationHelper();

            helper.SerializeSEIDHashtable(seidHash, writer);
        }

        public static ReviewInfo[] DeserializeReviewInfoArray(
            PlasticBinaryReader reader)
        {
            SerializedObjectManager manager =
                new SerializedObjectManager(null, true, true);

            int count = reader.ReadInt32();

            System.Collections.Generic.List<ReviewInfo> rvwInfoList =
                new System.Collections.Generic.List<ReviewInfo>();
            for (int i = 0; i < count; i++)
            {
                // Passes null where the writer passed seidHash, because owners are resolved from
                // the table after all reviews are read.
                rvwInfoList.Add(ReviewInfoSerialization.Deserialize(
                    reader, ReviewInfoSerialization.QUERY_SERIALIZATION_V0_AND_V1, null));
            }
            ReviewInfo[] rvwInfos = rvwInfoList.ToArray();

            SerializationHelper helper = new SerializationHelper();

            SEID[] seidArray = SerializedSecurityObjectManager.DeserializeSEIDArray(reader);

            for (int i = 0; i < count; i++)
            {
                if (rvwInfos[i] == null)
                    continue;

                // Reviews carry two SEID fields, Owner and Assignee, and both are resolved against
                // the same table.
                rvwInfos[i].Owner = helper.ResolveSEIDField(
                    rvwInfos[i].Owner, seidArray);
                rvwInfos[i].Assignee = helper.ResolveSEIDField(
                    rvwInfos[i].Assignee, seidArray);
            }

            return rvwInfos;
        }

        /// <summary>
        /// Comments are written by the manager itself, which holds seidHash. Only Owner is resolved
        /// on reading.
        /// </summary>
        public static void SerializeReviewCommentInfoArray(
            ReviewCommentInfo[] commentsInfo, PlasticBinaryWriter writer)
        {
            var seidHash = new Dictionary<SEID, short>();

            SerializedObjectManager manager = new SerializedObjectManager(
                seidHash, true, true);

            writer.WriteInt(commentsInfo.Length);

            for (int i = 0; i < commentsInfo.Length; i++)
            {
                manager.SerializeReviewCommentInfo(commentsInfo[i], writer);
            }

            SerializationHelper helper = new SerializationHelper();

            helper.SerializeSEIDHashtable(seidHash, writer);
        }

        public static ReviewCommentInfo[] DeserializeReviewCommentInfoArray(
            PlasticBinaryReader reader)
        {
            SerializedObjectManager manager =
                new SerializedObjectManager(null, true, true);

            int count = reader.ReadInt32();

            System.Collections.Generic.List<ReviewCommentInfo> commentsInfoList =
                new System.Collections.Generic.List<ReviewCommentInfo>();
            for (int i = 0; i < count; i++)
            {
                commentsInfoList.Add(manager.DeserializeReviewCommentInfo(reader)
                    as ReviewCommentInfo);
            }
            ReviewCommentInfo[] commentsInfo = commentsInfoList.ToArray();

            SerializationHelper helper = new SerializationHelper();

            SEID[] seidArray = SerializedSecurityObjectManager.DeserializeSEIDArray(reader);

            for (int i = 0; i < count; i++)
            {
                if (commentsInfo[i] == null)
                    continue;

                commentsInfo[i].Owner = helper.ResolveSEIDField(
                    commentsInfo[i].Owner, seidArray);
            }

            return commentsInfo;
        }

        /// <summary>
        /// Each secured path is written as its base SecuredPathInfo fields followed by its branch
        /// names, and the shared owner table comes after all paths.
        /// </summary>
        public static void SerializeExtendedSecuredPathInfoArray(
            ExtendedSecuredPathInfo[] pathInfos, PlasticBinaryWriter writer)
        {
            var seidHash = new Dictionary<SEID, short>();

            SerializedObjectManager manager = new SerializedObjectManager(
                seidHash, true, true);

            writer.WriteInt(pathInfos.Length);

            for (int i = 0; i < pathInfos.Length; i++)
            {
                SerializeExtendedSecuredPathInfo(manager, pathInfos[i], writer);
            }

            SerializationHelper helper = new SerializationHelper();

            helper.SerializeSEIDHashtable(seidHash, writer);
        }

        public static ExtendedSecuredPathInfo[] DeserializeExtendedSecuredPathInfoArray(
            PlasticBinaryReader reader)
        {
            SerializedObjectManager manager =
                new SerializedObjectManager(null, true, true);

            int count = reader.ReadInt32();

            System.Collections.Generic.List<ExtendedSecuredPathInfo> pathInfoList =
                new System.Collections.Generic.List<ExtendedSecuredPathInfo>();
            for (int i = 0; i < count; i++)
            {
                pathInfoList.Add(DeserializeExtendedSecuredPathInfo(manager, reader));
            }
            ExtendedSecuredPathInfo[] pathInfos = pathInfoList.ToArray();

            SerializationHelper helper = new SerializationHelper();

            SEID[] seidArray = SerializedSecurityObjectManager.DeserializeSEIDArray(reader);

            for (int i = 0; i < count; i++)
            {
                if (pathInfos[i] == null)
                    continue;

                pathInfos[i].Owner = helper.ResolveSEIDField(
                    pathInfos[i].Owner, seidArray);
            }

            return pathInfos;
        }


        /// <summary>
        /// The RepObjectInfo header is written even for a null link, and the method returns right
        /// after it. This matches the reader, which returns null once the header's Id equals
        /// NO_OBJECT_ID.
        /// </summary>
        private static void SerializeLinkRealizationInfo(
            SerializedObjectManager manager, 
            LinkRealizationInfo lnkInfo, 
            PlasticBinaryWriter writer)
        {
            manager.SerializeRepObjectInfo(lnkInfo, writer);

            if (lnkInfo == null)
                return;

            writer.WriteLong(lnkInfo.IdLink);

            // Null and empty names are both written as empty, so a null LinkName reads back as an
            // empty string.
            if (string.IsNullOrEmpty(lnkInfo.LinkName))
                writer.WriteString(string.Empty);
            else
                writer.WriteString(lnkInfo.LinkName);

            // Source and destination are full RepObjectInfo headers written through the same
            // manager as the link.
            manager.SerializeRepObjectInfo(lnkInfo.SourceObject, writer);

            manager.SerializeRepObjectInfo(lnkInfo.DestinationObject, writer);
        }

        /// <summary>
        /// Reads into a fresh LinkRealizationInfo. A header Id of NO_OBJECT_ID marks a null entry,
        /// and in that case no further fields are read for it.
        /// </summary>
        static LinkRealizationInfo DeserializeLinkRealizationInfo(
          SerializedObjectManager manager,
          PlasticBinaryReader reader)
        {
            LinkRealizationInfo lnkInfo = new LinkRealizationInfo();

            manager.DeserializeRepObjectInfo(lnkInfo, reader);

            if (lnkInfo.Id == NO_OBJECT_ID)
                return null;

            lnkInfo.IdLink = reader.ReadInt64();
            lnkInfo.LinkName = reader.ReadString();

            lnkInfo.SourceObject = new RepObjectInfo();
            lnkInfo.DestinationObject = new RepObjectInfo();

            // Each endpoint object is created before DeserializeRepObjectInfo fills it in place.
            lnkInfo.SourceObject = new RepObjectInfo();
            manager.DeserializeRepObjectInfo(lnkInfo.SourceObject, reader);

            lnkInfo.DestinationObject = new RepObjectInfo();
            manager.DeserializeRepObjectInfo(lnkInfo.DestinationObject, reader);

            return lnkInfo;
        }

        /// <summary>
        /// Like the plain link, but the endpoints use SecurityHandlerMessagesSerialization, and an
        /// optional base object follows behind a null flag.
        /// </summary>
        private static void SerializeMergeLinkRealizationInfo(
            SerializedObjectManager manager, 
            MergeLinkRealizationInfo mergeLink, 
            PlasticBinaryWriter writer)
        {
            manager.SerializeRepObjectInfo(mergeLink, writer);

            if (mergeLink == null)
                return;

            writer.WriteLong(mergeLink.IdLink);
            writer.WriteString(mergeLink.LinkName);

            SecurityHandlerMessagesSerialization.SerializeObjectInfo(
                mergeLink.SourceObject, writer);

            SecurityHandlerMessagesSerialization.SerializeObjectInfo(
                mergeLink.DestinationObject, writer);

            // true means there is no base object, and the reader returns right after this flag in
            // that case.
            writer.WriteBool(mergeLink.BaseObject == null);

            if (mergeLink.BaseObject == null)
                return;

            SecurityHandlerMessagesSerialization.SerializeObjectInfo(
                mergeLink.BaseObject, writer);
        }

        static MergeLinkRealizationInfo DeserializeMergeLinkRealizationInfo(
            SerializedObjectManager manager,
            PlasticBinaryReader reader)
        {
            MergeLinkRealizationInfo lnkInfo = new MergeLinkRealizationInfo();

            manager.DeserializeRepObjectInfo(lnkInfo, reader);

            if (lnkInfo.Id == NO_OBJECT_ID)
                return null;

            lnkInfo.IdLink = reader.ReadInt64();
            lnkInfo.LinkName = reader.ReadString();

            // The as cast leaves SourceObject null if the decoded object is not a RepObjectInfo.
            // The same applies to the other two endpoints.
            lnkInfo.SourceObject = SecurityHandlerMessagesSerialization.DeserializeObjectInfo(reader)
                as RepObjectInfo;

            lnkInfo.DestinationObject = SecurityHandlerMessagesSerialization.DeserializeObjectInfo(reader)
                as RepObjectInfo;

            bool isBaseObjectNull = reader.ReadBoolean();

            if (isBaseObjectNull)
                return lnkInfo;

            lnkInfo.BaseObject = SecurityHandlerMessagesSerialization.DeserializeObjectInfo(reader)
                as RepObjectInfo;

            return lnkInfo;
        }

        /// <summary>
        /// Writes the header, the item id, the directory revision (with the same false flag and
        /// hashOptions the reader passes), then the path.
        /// </summary>
        private static void SerializeRemovedRealizationInfo(
            SerializedObjectManager manager,
            RemovedRealizationInfo remInfo,
            SerializeHashInfo.Options hashOptions,
            PlasticBinaryWriter writer)
        {
            manager.SerializeRepObjectInfo(remInfo, writer);

            if (remInfo == null)
                return;

            writer.WriteLong(remInfo.ItemId);
            manager.SerializeRevisionInfo(remInfo.DirRev, false, hashOptions, writer);
            writer.WriteString(remInfo.CmPath);
        }

        /// <summary>
        /// Reads the fields in the writer's order. hashOptions must come from the same version the
        /// writer used.
        /// </summary>
        static RemovedRealizationInfo DeserializeRemovedRealizationInfo(
            SerializedObjectManager manager,
            SerializeHashInfo.Options hashOptions,
            PlasticBinaryReader reader)
        {
            RemovedRealizationInfo remInfo = new RemovedRealizationInfo();

            manager.DeserializeRepObjectInfo(remInfo, reader);

            if (remInfo.Id == NO_OBJECT_ID)
                return null;

            remInfo.ItemId = reader.ReadInt64();
            remInfo.DirRev = manager.DeserializeRevisionInfo(false, hashOptions, reader);
            remInfo.CmPath = reader.ReadString();

            return remInfo;
        }

        /// <summary>
        /// The source directory revision and path come before the destination ones, and
        /// DeserializeMoveRealizationInfo reads them in that order.
        /// </summary>
        private static void SerializeMoveRealizationInfo(
            SerializedObjectManager manager,
            MoveRealizationInfo mvInfo,
            SerializeHashInfo.Options hashOptions,
            PlasticBinaryWriter writer)
        {
            manager.SerializeRepObjectInfo(mvInfo, writer);

            if (mvInfo == null)
                return;

            writer.WriteLong(mvInfo.ItemId);
            manager.SerializeRevisionInfo(mvInfo.SrcDirRev, false, hashOptions, writer);
            writer.WriteString(mvInfo.SrcCmPath);
            manager.SerializeRevisionInfo(mvInfo.DstDirRev, false, hashOptions, writer);
            writer.WriteString(mvInfo.DstCmPath);
        }

        static MoveRealizationInfo DeserializeMoveRealizationInfo(
            SerializedObjectManager manager,
            SerializeHashInfo.Options hashOptions,
            PlasticBinaryReader reader)
        {
            MoveRealizationInfo mvInfo = new MoveRealizationInfo();

            manager.DeserializeRepObjectInfo(mvInfo, reader);

            if (mvInfo.Id == NO_OBJECT_ID)
                return null;

            mvInfo.ItemId = reader.ReadInt64();
            mvInfo.SrcDirRev = manager.DeserializeRevisionInfo(false, hashOptions, reader);
            mvInfo.SrcCmPath = reader.ReadString();
            mvInfo.DstDirRev = manager.DeserializeRevisionInfo(false, hashOptions, reader);
            mvInfo.DstCmPath = reader.ReadString();

            return mvInfo;
        }

        /// <summary>
        /// Unlike the other item writers, this one writes no RepObjectInfo header. A null entry is
        /// just NO_OBJECT_ID in the id slot, which is the first long the reader checks.
        /// </summary>
        private static void SerializeReplicationLogEntryInfo(
            SerializedObjectManager manager,
            ReplicationLogEntryInfo logInfo,
            PlasticBinaryWriter writer)
        {
            if (logInfo == null)
            {
                writer.WriteLong(NO_OBJECT_ID);
                return;
            }

            writer.WriteLong(logInfo.Id);

            ObjectSerialization.SerializeReplicationSourceInfo(
                logInfo.Source, writer);

            writer.WriteBool(logInfo.bPackage);

            // The owner becomes a short index from the manager, which holds the array writer's
            // seidHash. The reader treats NULL_SEID_INDEX as no owner.
            short seidIndex = manager.GetSeidIndex(logInfo.Owner);

            writer.WriteShort(seidIndex);

            // DateTimeKind is not stored; the reader rebuilds the value with new DateTime(ticks),
            // which gives Kind Unspecified.
            writer.WriteLong(logInfo.UtcTimeStamp.Ticks);
        }

        /// <summary>
        /// Reads in the writer's order. Any id other than NO_OBJECT_ID starts a real entry.
        /// </summary>
        static ReplicationLogEntryInfo DeserializeReplicationLogEntryInfo(
            SerializedObjectManager manager,
            PlasticBinaryReader reader)
        {
            long objId = reader.ReadInt64();

            if (objId == NO_OBJECT_ID)
                return null;

            ReplicationLogEntryInfo logInfo = new ReplicationLogEntryInfo();

            logInfo.Id = objId;

            logInfo.Source = ObjectSerialization.DeserializeReplicationSourceInfo(
                reader);

            logInfo.bPackage = reader.ReadBoolean();

            // The writer always writes this index, so the stream stays aligned only when
            // HasToSerializeSeid is true for this reader's manager.
            if (manager.HasToSerializeSeid())
            {
                short nSeidPos = reader.ReadInt16();

                if (nSeidPos != NULL_SEID_INDEX)
                    logInfo.Owner = new SEID(nSeidPos.ToString(), false);
            }

            logInfo.UtcTimeStamp = new DateTime(reader.ReadInt64());

            return logInfo;
        }

        /// <summary>
        /// Base secured-path fields are written by SecurityHandlerMessagesSerialization with this
        /// manager. A null path stops after them; otherwise the branch-name count and names follow.
        /// </summary>
        private static void SerializeExtendedSecuredPathInfo(
            SerializedObjectManager manager,
            ExtendedSecuredPathInfo pathInfo,
            PlasticBinaryWriter writer)
        {
            SecurityHandlerMessagesSerialization.SerializeSecuredPathInfo(manager, pathInfo, writer);

            if (pathInfo == null)
                return;

            // BrNames must be non-null for any non-null path.
            writer.WriteInt(pathInfo.BrNames.Length);

            for(int i = 0; i < pathInfo.BrNames.Length; i++)
            {
                writer.WriteString(pathInfo.BrNames[i]);
            }
        }

        /// <summary>
        /// Decodes the base SecuredPathInfo and copies it into an ExtendedSecuredPathInfo:
        /// CopyRepObject for the header fields, then Path, Tag and BrIds by hand. A null base means
        /// a null item, and no branch names are read for it.
        /// </summary>
        static ExtendedSecuredPathInfo DeserializeExtendedSecuredPathInfo(
            SerializedObjectManager manager,
            PlasticBinaryReader reader)
        {
            SecuredPathInfo pathInfo =
                SecurityHandlerMessagesSerialization.DeserializeSecuredPathInfo(manager, reader);

            if (pathInfo == null)
                return null;

            ExtendedSecuredPathInfo extendedPathInfo = new ExtendedSecuredPathInfo();

            SerializedObjectManager.CopyRepObject(pathInfo, extendedPathInfo);

            extendedPathInfo.Path = pathInfo.Path;
            extendedPathInfo.Tag = pathInfo.Tag;
            extendedPathInfo.BrIds = pathInfo.BrIds;

            // Branch names follow the base fields, matching the writer. A count of 0 gives an
            // empty array, not null.
            int brNumber = reader.ReadInt32();

            System.Collections.Generic.List<string> brNames =
                new System.Collections.Generic.List<string>();

            for(int i = 0; i < brNumber; i++)
            {
                brNames.Add(reader.ReadString());
            }

            extendedPathInfo.BrNames = brNames.ToArray();

            return extendedPathInfo;
        }

        /// <summary>
        /// Id value that marks a null item for link, merge, removed and moved realizations and for
        /// log entries. Writers and readers both compare against it, so it must match on both ends.
        /// </summary>
        const long NO_OBJECT_ID = -5;
        /// <summary>
        /// Owner index meaning no owner, checked when reading replication log entries.
        /// </summary>
        const short NULL_SEID_INDEX = -1;

        /// <summary>
        /// Node tags for the condition tree. Only IS_CONDITION is tested on reading, and every
        /// other value decodes as a predicate.
        /// </summary>
        static readonly byte IS_CONDITION = (byte)1;
        static readonly byte IS_PREDICATE = (byte)2;

        /// <summary>
        /// Type tags for predicate operands. They reuse numbers from the node tags, which is safe
        /// because each kind of tag is read in its own position in the stream.
        /// </summary>
        static readonly byte IS_INT = (byte)0;
        static readonly byte IS_LONG = (byte)1;
        static readonly byte IS_STRING = (byte)2;
        static readonly byte IS_DATE = (byte)3;
    }
}
