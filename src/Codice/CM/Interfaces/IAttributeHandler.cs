/*
 * Declares attribute operations on a repository: creating, renaming and deleting attributes,
 * setting and removing their values on objects, and looking up definitions, per-object
 * realizations and all values of an attribute. Every member takes a RepId first, so each call
 * works within one repository.
 */
namespace Codice.CM.Interfaces
{
    public interface IAttributeHandler
    {
        /// <summary>
        /// Returns an AttributeInfo rather than void, so the caller gets back the result built from
        /// attrInfo.
        /// </summary>
        Codice.CM.Common.AttributeInfo CreateAttribute(
            Codice.CM.Common.RepId repId,
            Codice.CM.Common.AttributeInfo attrInfo);

        void DeleteAttribute(
            Codice.CM.Common.RepId repId,
            long attributeId);

        void RenameAttribute(
            Codice.CM.Common.RepId repId,
            long attributeId,
            string newName);

        /// <summary>
        /// Takes one attribute id with separate arrays of object ids and values, so several objects
        /// are handled in one call.
        /// </summary>
        void AddAttributesToObjects(
            Codice.CM.Common.RepId repId,
            long attributeId,
            long[] objectIds,
            string[] attributeValues);

        void DeleteAttributeFromObject(
            Codice.CM.Common.RepId repId,
            long objectId,
            long attributeId);

        Codice.CM.Common.AttributeInfo GetAttributeInfo(
            Codice.CM.Common.RepId repId,
            long attributeId);

        Codice.CM.Common.AttributeInfo GetAttributeInfoByName(
            Codice.CM.Common.RepId repId,
            string attributeName);

        /// <summary>
        /// Untyped overload that takes and returns non-generic lists; the overload below also takes
        /// an attribute name and returns typed AttributeRealizationInfo items.
        /// </summary>
        System.Collections.IList GetAttributeRealizationForObjects(
            Codice.CM.Common.RepId repId,
            System.Collections.IList objIds);

        System.Collections.Generic.IList<Codice.CM.Common.AttributeRealizationInfo>
            GetAttributeRealizationForObjects(
                Codice.CM.Common.RepId repId,
                string attribute,
                System.Collections.Generic.IList<long> objIds);

        System.Collections.IList GetValuesForAttribute(
            Codice.CM.Common.RepId repId,
            string attributeName);
    }
}
