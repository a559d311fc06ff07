/*
 * Implements the web API's attribute operations. It creates, pages, fetches, renames and deletes
 * attribute definitions, and applies, lists and removes attribute values on branches, labels and
 * changesets. Every server call runs inside AuthenticatedCall.RunForOrganization with the
 * organization id resolved from its name. Handlers are fetched from ServiceGarage by name. Value
 * operations first need GetTargetObjectInfo to turn a target spec into an AttributeTargetInfo,
 * whose ObjId identifies the object on the server. Owner names in returned models come from the
 * instance's SeidNameResolver.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using Codice.CM.Common;
using Codice.CM.Interfaces;
using Codice.CM.Server;
using Codice.Utils;
using PlasticPipe.Server;

using WebAdmin.WebApi.Models;

namespace WebAdmin.WebApi.Controllers.Queries.Impl
{
    public class AttributesQuery : IAttributesQuery
    {
        public AttributeModel CreateAttribute(
            string organization,
            RepId repId,
            string name,
            string comment,
            SEID seid,
            PlasticMethodCall methodCall)
        {
            // Only name, comment and repository are set here. The model below is built from the
            // handler's returned AttributeInfo, so its id, owner, GUID and timestamp come from
            // that result.
            AttributeInfo newAttributeInfo = new AttributeInfo()
            {
                Name = name,
                Comment = comment,
                RepId = repId
            };

            AttributeInfo attributeInfo = AuthenticatedCall.RunForOrganization(
                organization,
                seid,
                methodCall,
                () => GetAttributeHandler().CreateAttribute(
                    Organizations.GetOrganizationIdFromName(Organizations.GetIfConfigured(), organization),
                    repId,
                    newAttributeInfo,
                    seid,
                    Constants.IMPLICIT_TRANSACTION,
                    seid,
                    CmEnvironment.MachineName));

            return BuildAttributeModel(organization, attributeInfo, mSeidNameResolver);
        }

        public ModelWithOffset<AttributeModel> GetAttributes(
            string organization,
            RepId repId,
            string search,
            uint nextOffset,
            uint previousOffset,
            uint limit,
            AttributeOrderByType orderBy,
            OrderByDirection orderByDirection,
            DateTime? start,
            DateTime? end,
            string[] filterOwners,
            SEID seid,
            PlasticMethodCall methodCall)
        {
            // A nonzero previousOffset means paging backwards from it; otherwise nextOffset is
            // used going forward. For example, previousOffset 20 with nextOffset 40 reads
            // backwards from 20, while previousOffset 0 with nextOffset 40 reads forward from 40.
            uint currentOffset = (previousOffset != 0) ? previousOffset : nextOffset;

            // Owner names that do not resolve to a SEID are dropped. A null filter stays null, but
            // a list whose names all fail to resolve becomes an empty array, not null.
            SEID[] ownerSeidsTarget = filterOwners != null ? filterOwners
                .Select(name => mSeidNameResolver.ResolveSeidFromName(organization, name))
                .Where(ownerSeid => ownerSeid != null).ToArray()
                : null;

            Query getQuery = QueryBuilder.BuildAttributesQuery(
                currentOffset, limit, search, start, end, ownerSeidsTarget, orderBy, orderByDirection);

            // The direction follows the same rule as currentOffset, so both are chosen from
            // previousOffset alone.
            QueryResultWithOffset queryResult = AuthenticatedCall.RunForOrganization(
                organization,
                seid,
                methodCall,
                () => GetItemHandler().ExecuteSimpleQueryWithOffsetResult(
                    Organizations.GetOrganizationIdFromName(
                        Organizations.GetIfConfigured(), organization),
                    repId,
                    getQuery,
                    (previousOffset == 0) ? EnumQueryDirection.Forward : EnumQueryDirection.Backwards,
                    Constants.IMPLICIT_TRANSACTION,
                    seid,
                    CmEnvironment.MachineName));

            // The query result is untyped. Each element is cast to AttributeInfo, and an element
            // of any other type throws InvalidCastException.
            List<AttributeInfo> attributes = ((System.Collections.IList)queryResult.Result)
                .Cast<AttributeInfo>().ToList();

            // Deferred, so owner names are resolved whenever the models are enumerated, once per
            // enumeration.
            IEnumerable<AttributeModel> models = attributes
                .Select(attributeInfo => BuildAttributeModel(organization, attributeInfo, mSeidNameResolver));

            // Passes the offset this page was read from together with the raw result.
            return new ModelWithOffset<AttributeModel>(models, queryResult, currentOffset);
        }

        public AttributeModel GetAttribute(
            string organization,
            RepId repId,
            string attributeName,
            SEID seid,
            PlasticMethodCall methodCall)
        {
            // Looks an attribute up by name in the given repository; the overload below does the
            // same by numeric id.
            AttributeInfo attributeInfo = AuthenticatedCall.RunForOrganization(
                organization,
                seid,
                methodCall,
                () => GetAttributeHandler().GetAttributeInfoByName(
                        Organizations.GetOrganizationIdFromName(
                            Organizations.GetIfConfigured(), organization),
                        repId,
                        attributeName,
                        Constants.IMPLICIT_TRANSACTION,
                        seid,
                        CmEnvironment.MachineName));

            // A null result from the handler is returned as null, letting callers treat the
            // attribute as not found.
            if (attributeInfo == null)
            {
                return null;
            }
            return BuildAttributeModel(organization, attributeInfo, mSeidNameResolver);
        }

        public AttributeModel GetAttribute(
            string organization,
            RepId repId,
            long attributeId,
            SEID seid,
            PlasticMethodCall methodCall)
        {
            AttributeInfo attributeInfo = AuthenticatedCall.RunForOrganization(
                organization,
                seid,
                methodCall,
                () => GetAttributeHandler().GetAttributeInfo(
                        Organizations.GetOrganizationIdFromName(
                            Organizations.GetIfConfigured(), organization),
                        repId,
                        attributeId,
                        Constants.IMPLICIT_TRANSACTION,
                        seid,
                        CmEnvironment.MachineName));

            // Same not-found handling as the lookup by name.
            if (attributeInfo == null)
            {
                return null;
            }
            return BuildAttributeModel(organization, attributeInfo, mSeidNameResolver);
        }

        public void RenameAttribute(string organization, RepId repId, long id, string name,
            SEID seid, PlasticMethodCall methodCall)
        {
            // Returns nothing; any failure surfaces as an exception from the handler call.
            AuthenticatedCall.RunForOrganization(organization, seid, methodCall, () =>
                GetAttributeHandler().RenameAttribute(
                    Organizations.GetOrganizationIdFromName(
                        Organizations.GetIfConfigured(), organization),
                    repId,
                    id,
                    name,
                    Constants.IMPLICIT_TRANSACTION,
                    seid,
                    CmEnvironment.MachineName));
        }

        public void DeleteAttribute(string organization, RepId repId, long id,
            SEID seid, PlasticMethodCall methodCall)
        {
            // Deletes the attribute definition by id; like rename, it gives no result and relies
            // on exceptions for failure.
            AuthenticatedCall.RunForOrganization(organization, seid, methodCall, () =>
                GetAttributeHandler().DeleteAttribute(
                        Organizations.GetOrganizationIdFromName(
                            Organizations.GetIfConfigured(), organization),
                        repId,
                        id,
                        Constants.IMPLICIT_TRANSACTION,
                        seid,
                        CmEnvironment.MachineName));
        }

        public AttributeTargetInfo GetTargetObjectInfo(
            string organization,
            RepId repId,
            AttributeTargetType type,
            string targetSpec,
            SEID seid,
            PlasticMethodCall methodCall)
        {
            // Each finder may return null when the spec does not match an object. Any type other
            // than these three throws.
            switch (type)
            {
                case AttributeTargetType.Branch:
                    return GetBranchInfo(organization, repId, targetSpec, seid, methodCall);
                case AttributeTargetType.Label:
                    return GetLabelInfo(organization, repId, targetSpec, seid, methodCall);
                case AttributeTargetType.Changeset:
                    return GetChangesetInfo(organization, repId, targetSpec, seid, methodCall);
                default:
                    throw new Exception($"Not supported type {type}");
            }
        }

        public bool ApplyAttributeValueForObject(
            string organization,
            RepId repId,
            AttributeModel attributeModel,
            AttributeTargetInfo targetInfo,
            string value,
            SEID seid,
            PlasticMethodCall methodCall,
            out AttributeValueModel valueModel)
        {
            // Reads the target's existing values of this attribute by name before the write. The
            // handler runs here; only the null filter is deferred until Count below, after the
            // write.
            IEnumerable<AttributeRealizationInfo> oldAttributeInfo = AuthenticatedCall.RunForOrganization(
                organization,
                seid,
                methodCall,
                () => GetAttributeHandler().GetAttributeRealizationForObjects(
                    Organizations.GetOrganizationIdFromName(
                        Organizations.GetIfConfigured(), organization),
                    repId,
                    attributeModel.Name,
                    new List<long> { targetInfo.ObjId },
                    Constants.IMPLICIT_TRANSACTION,
                    seid,
                    CmEnvironment.MachineName)).Where(info => info != null);

            // Sends single-element arrays, so the one object id is paired with the one value.
            AuthenticatedCall.RunForOrganization(organization, seid, methodCall, () =>
                GetAttributeHandler().AddAttributesToObjects(
                    Organizations.GetOrganizationIdFromName(
                        Organizations.GetIfConfigured(), organization),
                    repId,
                    attributeModel.Id,
                    new long[] { targetInfo.ObjId },
                    new string[] { value },
                    seid,
                    Constants.IMPLICIT_TRANSACTION,
                    seid,
                    CmEnvironment.MachineName));

            // The timestamp is taken locally at this point, not read back from the server.
            valueModel = new AttributeValueModel(
                attributeModel.Id,
                attributeModel.Name,
                attributeModel.Comment,
                new AttributeTargetModel(targetInfo.Name, targetInfo.Id, targetInfo.Type), value,
                DateTime.UtcNow);
            // Returns true unless exactly one earlier value existed. No earlier value gives true,
            // so the value was newly applied. One earlier value gives false, as it was replaced.
            // Two or more also give true.
            return (oldAttributeInfo.Count() == 1) != true;
        }

        public IEnumerable<AttributeValueModel> GetAppliedAttributeValuesForObject(
            string organization,
            RepId repId,
            AttributeTargetInfo targetInfo,
            SEID seid,
            PlasticMethodCall methodCall)
        {
            // Unpacks the target info into the static overload, which does not need the instance's
            // resolver.
            return GetAppliedAttributeValuesForTarget(
                organization, repId, targetInfo.Type, targetInfo.Name, targetInfo.Id, targetInfo.ObjId, seid, methodCall);
        }

        public static IEnumerable<AttributeValueModel> GetAppliedAttributeValuesForTarget(
            string organization,
            RepId repId,
            AttributeTargetType targetType,
            string targetName,
            long targetId,
            long targetObjId,
            SEID seid,
            PlasticMethodCall methodCall)
        {
            // No attribute name is given, so every attribute value on the object is returned. The
            // id list is passed as a non-generic IList, and each result element is cast to
            // AttributeRealizationInfo.
            IEnumerable<AttributeRealizationInfo> attributesInfo = AuthenticatedCall.RunForOrganization(
                organization,
                seid,
                methodCall,
                () => GetAttributeHandler().GetAttributeRealizationForObjects(
                    Organizations.GetOrganizationIdFromName(
                        Organizations.GetIfConfigured(), organization),
                    repId,
                    (System.Collections.IList)new List<long> { targetObjId },
                    Constants.IMPLICIT_TRANSACTION,
                    seid,
                    CmEnvironment.MachineName)).Cast<AttributeRealizationInfo>();

            // The same target name, id and type are copied into every value model; the realization
            // supplies the attribute and value fields.
            return attributesInfo.Select(realizationInfo => new AttributeValueModel(
                realizationInfo.IdAttribute,
                realizationInfo.AttributeName,
                realizationInfo.Comment,
                new AttributeTargetModel(targetName, targetId, targetType),
                realizationInfo.Value,
                realizationInfo.UtcTimeStamp));
        }

        public void RemoveAppliedAttributeValueForObject(string organization, RepId repId,
            long targetObjId, long attributeId, SEID seid, PlasticMethodCall methodCall)
        {
            // Removes one attribute's value from one object, identified by the object id and the
            // attribute id.
            AuthenticatedCall.RunForOrganization(organization, seid, methodCall, () =>
                GetAttributeHandler().DeleteAttributeFromObject(
                    Organizations.GetOrganizationIdFromName(
                        Organizations.GetIfConfigured(), organization),
                    repId,
                    targetObjId,
                    attributeId,
                    Constants.IMPLICIT_TRANSACTION,
                    seid,
                    CmEnvironment.MachineName));
        }

        static AttributeTargetInfo GetBranchInfo(
            string organization,
            RepId repId,
            string targetSpec,
            SEID seid,
            PlasticMethodCall methodCall)
        {
            // A spec that parses as a number is looked up as an id, anything else as a name. For
            // example, "42" searches for id 42, so a branch whose name is all digits cannot be
            // found by name here.
            BranchInfo branchInfo = long.TryParse(targetSpec, out long id)
                ? ObjectFinder.FindBranch(organization, repId, id, seid, methodCall)
                : ObjectFinder.FindBranch(organization, repId, targetSpec, seid, methodCall);
            if (branchInfo == null)
                return null;
            // Branches pass BranchId and the object Id as two separate values. Labels below use Id
            // for both.
            return new AttributeTargetInfo(
                AttributeTargetType.Branch, branchInfo.BranchId, branchInfo.BranchName, branchInfo.Id);
        }

        static AttributeTargetInfo GetLabelInfo(
            string organization,
            RepId repId,
            string targetSpec,
            SEID seid,
            PlasticMethodCall methodCall)
        {
            // Same numeric-or-name rule as branches, using the label finders.
            MarkerInfo labelInfo = long.TryParse(targetSpec, out long id)
                ? ObjectFinder.FindLabelById(organization, repId, id, seid, methodCall)
                : ObjectFinder.FindLabel(organization, repId, targetSpec, seid, methodCall);
            if (labelInfo == null)
                return null;
            return new AttributeTargetInfo(
                AttributeTargetType.Label, labelInfo.Id, labelInfo.Name, labelInfo.Id);
        }

        static AttributeTargetInfo GetChangesetInfo(
            string organization,
            RepId repId,
            string targetSpec,
            SEID seid,
            PlasticMethodCall methodCall)
        {
            // Changesets can only be found by number; a spec such as "abc" returns null without
            // calling the server.
            if (!long.TryParse(targetSpec, out long id))
            {
                return null;
            }
            ChangesetInfo changesetInfo = ObjectFinder.FindChangeset(organization, repId, id, seid, methodCall);
            if (changesetInfo == null)
                return null;
            // The changeset number doubles as the display name of the target.
            return new AttributeTargetInfo(
                AttributeTargetType.Changeset, changesetInfo.ChangesetId, changesetInfo.ChangesetId.ToString(), changesetInfo.Id);
        }

        static AttributeModel BuildAttributeModel(string organization, AttributeInfo attributeInfo,
            ISeidNameResolver seidNameResolver)
        {
            // The owner is stored as a SEID and converted to a display name for the model.
            string owner = seidNameResolver.ResolveSeidName(organization, attributeInfo.Owner);

            return new AttributeModel(
                attributeInfo.Id,
                attributeInfo.Name,
                owner,
                attributeInfo.Comment,
                attributeInfo.GUID.ToString(),
                attributeInfo.RepId.ToString(),
                attributeInfo.UtcTimeStamp);
        }

        static IServerItemHandler GetItemHandler()
        {
            // Looked up on every call rather than cached.
            return (IServerItemHandler)ServiceGarage.Get().FindExternalService(
                "ItemHandler");
        }

        static IServerAttributeHandler GetAttributeHandler()
        {
            return (IServerAttributeHandler)ServiceGarage.Get().FindExternalService(
                "AttributeHandler");
        }
        /// <summary>
        /// One resolver per query instance, shared by all model building in that instance.
        /// </summary>
        readonly SeidNameResolver mSeidNameResolver = new SeidNameResolver();
    }
}
