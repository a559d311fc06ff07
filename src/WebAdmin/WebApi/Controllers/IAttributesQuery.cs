/*
 * Creates, lists, reads, renames and deletes a repository's attributes, and applies, lists and
 * removes attribute values on target objects. GetTargetObjectInfo turns a target type and spec
 * into the AttributeTargetInfo that the apply and list value calls take, while removal works on
 * raw ids.
 */
#nullable enable

using System;
using System.Collections.Generic;

using Codice.CM.Common;
using PlasticPipe.Server;
using WebAdmin.WebApi.Controllers.Queries;
using WebAdmin.WebApi.Models;

namespace WebAdmin.WebApi.Controllers
{
    public interface IAttributesQuery
    {
        AttributeModel CreateAttribute(
            string organization,
            RepId repId,
            string name,
            string comment,
            SEID seid,
            PlasticMethodCall methodCall);

        /// <summary>
        /// Paging uses next and previous offsets with a limit, all unsigned so never negative; the
        /// start and end dates are nullable and may be omitted, and filterOwners narrows by owner.
        /// </summary>
        ModelWithOffset<AttributeModel> GetAttributes(
            string organization,
            RepId repId,
            string search,
            uint nextOffset,
            uint previousOffset,
            uint limit,
            AttributeOrderByType orderBy,
            OrderByDirection orderByDirection,
            DateTime? filterStartDate,
            DateTime? filterEndDate,
            string[] filterOwners,
            SEID seid,
            PlasticMethodCall methodCall);

        /// <summary>
        /// The overloads differ only in their key: a string selects by name and a long by id, so an
        /// int literal such as 5 binds to the long overload.
        /// </summary>
        AttributeModel GetAttribute(
            string organization,
            RepId repId,
            string attributeName,
            SEID seid,
            PlasticMethodCall methodCall);

        AttributeModel GetAttribute(
            string organization,
            RepId repId,
            long attributeId,
            SEID seid,
            PlasticMethodCall methodCall);

        void RenameAttribute(
            string organization,
            RepId repId,
            long id,
            string name,
            SEID seid,
            PlasticMethodCall methodCall);

        void DeleteAttribute(
            string organization,
            RepId repId,
            long id,
            SEID seid,
            PlasticMethodCall methodCall);

        AttributeTargetInfo GetTargetObjectInfo(
            string organization,
            RepId repId,
            AttributeTargetType type,
            string targetSpec,
            SEID seid,
            PlasticMethodCall methodCall);

        /// <summary>
        /// Try-style: returns a bool and hands the resulting value model out through valueModel.
        /// </summary>
        bool ApplyAttributeValueForObject(
            string organization,
            RepId repId,
            AttributeModel attributeModel,
            AttributeTargetInfo targetInfo,
            string value,
            SEID seid,
            PlasticMethodCall methodCall,
            out AttributeValueModel valueModel);

        IEnumerable<AttributeValueModel> GetAppliedAttributeValuesForObject(
            string organization,
            RepId repId,
            AttributeTargetInfo targetInfo,
            SEID seid,
            PlasticMethodCall methodCall);

        /// <summary>
        /// Removal takes the target object id and attribute id rather than the resolved models.
        /// </summary>
        void RemoveAppliedAttributeValueForObject(
            string organization,
            RepId repId,
            long targetObjId,
            long attributeId,
            SEID seid,
            PlasticMethodCall methodCall);
    }
}
