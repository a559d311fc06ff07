using System.Collections;
using System.Collections.Generic;

using PlasticPipe5.Codice.CM.Common;
using PlasticPipe5.Codice.CM.Common.Serialization;

namespace PlasticPipe5.Codice.CM.Interfaces
{
    /// <summary>
    /// Attribute operations, all scoped to the repository given by repId.
    /// </summary>
    public interface IAttributeHandler
    {
        /// <summary>
        /// Creates the <see cref="AttributeInfo"/> object in the repository
        /// repId, and returns it with its id and guid within the 
        /// AttributeInfo.
        /// </summary>
        AttributeInfo CreateAttribute(long repId, AttributeInfo attrInfo);
        /// <summary>
        /// Deletes the attribute itself, not only one of its uses on an object.
        /// </summary>
        void DeleteAttribute(long repId, long attributeId);
        void RenameAttribute(long repId, long attributeId, string newName);
        /// <summary>
        /// Applies an attribute to a collection of objects of the given repository
        /// </summary>
        /// <param name="repId">The repository Id</param>
        /// <param name="attributeId">The id of the attribute to apply</param>
        /// <param name="objectIds">An array of objects to receive the 
        /// attribute</param>
        /// <param name="attributeValues">The values that apply to the 
        /// object ids</param>
        void AddAttributesToObjects(long repId, long attributeId,
            LongArray objectIds, 
            string[] attributeValues);

        /// <summary>
        /// Removes one attribute value from one object and leaves the attribute in place.
        /// </summary>
        void DeleteAttributeFromObject(long repId, long objectId, long attributeId);

        /// <summary>
        /// Returns the <see cref="AttributeInfo" /> object with the given id
        /// in the repository repId.
        /// </summary>
        /// <returns>The <see cref="AttributeInfo" /> object</returns>
        AttributeInfo GetAttributeInfo(long repId, long attributeId);
        /// <summary>
        /// Looks an attribute up by name instead of id.
        /// </summary>
        AttributeInfo GetAttributeInfoByName(long repId, string attributeName);

        /// <summary>
        /// Untyped overload; the typed overloads filter by attribute name.
        /// </summary>
        IList GetAttributeRealizationForObjects(long repId, IList objIds);
        IList<AttributeRealizationInfo> GetAttributeRealizationForObjects(
            long repId, string attribute, IList<long> objIds);
        IList<AttributeRealizationInfo> GetAttributeRealizationForValues(
            long repId, string attribute, IList<string> values);

        /// <summary>
        /// Returns the values used for the named attribute.
        /// </summary>
        IList GetValuesForAttribute(long repId, string attributeName);
    }
}
