/*
 * Creates, renames and deletes attributes, applies them to objects and reads them back by id, by
 * name or by object. Every call takes the organization, the repository, a transaction Guid, the
 * acting user's SEID and the client machine name. The create and add calls also take a separate
 * author SEID.
 */
using System;
using System.Collections;
using System.Collections.Generic;

using Codice.CM.Common;

namespace Codice.CM.Interfaces
{
    /// <summary>
    /// Also an ICmService, so it is declared as a server service.
    /// </summary>
    public interface IServerAttributeHandler : Codice.CM.Server.ICmService
    {
        AttributeInfo CreateAttribute(
            uint orgId,
            RepId repId,
            AttributeInfo attrInfo,
            SEID author,
            Guid trId,
            SEID user,
            string clientMachine);

        void DeleteAttribute(
            uint orgId,
            RepId repId,
            long attributeId,
            Guid trId,
            SEID user,
            string clientMachine);

        void RenameAttribute(
            uint orgId,
            RepId repId,
            long attributeId,
            string newName,
            Guid trId,
            SEID user,
            string clientMachine);

        /// <summary>
        /// Takes object ids and attribute values as two separate arrays for one attribute.
        /// </summary>
        void AddAttributesToObjects(
            uint orgId,
            RepId repId,
            long attributeId,
            long[] objectIds,
            string[] attributeValues,
            SEID author,
            Guid trId,
            SEID user,
            string clientMachine);

        /// <summary>
        /// Removes one attribute from one object; the attribute itself stays.
        /// </summary>
        void DeleteAttributeFromObject(
            uint orgId,
            RepId repId,
            long objectId,
            long attributeId,
            Guid trId,
            SEID user,
            string clientMachine);

        AttributeInfo GetAttributeInfo(
            uint orgId,
            RepId repId,
            long attributeId,
            Guid trId,
            SEID user,
            string clientMachine);

        AttributeInfo GetAttributeInfoByName(
            uint orgId,
            RepId repId,
            string attributeName,
            Guid trId,
            SEID user,
            string clientMachine);

        /// <summary>
        /// Returns a non-generic IList, so callers cast the entries.
        /// </summary>
        IList GetValuesForAttribute(
            uint orgId,
            RepId repId,
            string attributeName,
            Guid trId,
            SEID user,
            string clientMachine);

        /// <summary>
        /// Takes object ids as a non-generic IList and returns one.
        /// </summary>
        IList GetAttributeRealizationForObjects(
            uint orgId,
            RepId repId,
            IList objIds,
            Guid trId,
            SEID user,
            string clientMachine);

        /// <summary>
        /// Overload that narrows the lookup to one attribute by name and uses typed lists of ids
        /// and AttributeRealizationInfo.
        /// </summary>
        IList<AttributeRealizationInfo> GetAttributeRealizationForObjects(
            uint orgId,
            RepId repId,
            string attribute,
            IList<long> objIds,
            Guid trId,
            SEID user,
            string clientMachine);
    }
}
