/*
 * Contract for managing attributes within a repository: creating, renaming and deleting them,
 * looking them up by id or by name, attaching them with values to objects or removing them, and
 * querying which attributes are applied to given objects.
 */
using System.Collections;
using System.Collections.Generic;

using Codice.CM.Common;

namespace Codice.CM.Interfaces
{
    public interface IAttributeHandler
    {
        #region Methods

        AttributeInfo CreateAttribute(RepId repId, AttributeInfo attrInfo);

        void DeleteAttribute(RepId repId, long attributeId);

        void RenameAttribute(RepId repId, long attributeId, string newName);

        void AddAttributesToObjects(
            RepId repId,
            long attributeId,
            long[] objectIds,
            string[] attributeValues);

        void DeleteAttributeFromObject(
            RepId repId,
            long objectId,
            long attributeId);

        AttributeInfo GetAttributeInfo(RepId repId, long attributeId);

        AttributeInfo GetAttributeInfoByName(RepId repId, string attributeName);

        /// <summary>
        /// Untyped overload; the typed overload below narrows the query to one named attribute and
        /// takes long object ids.
        /// </summary>
        IList GetAttributeRealizationForObjects(
            RepId repId,
            IList objIds);

        IList<AttributeRealizationInfo> GetAttributeRealizationForObjects(
            RepId repId,
            string attribute,
            IList<long> objIds);

        IList GetValuesForAttribute(RepId repId, string attributeName);

        #endregion
    }
}
