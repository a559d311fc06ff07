/*
 * Serves label lookups, listings, creation, renaming and deletion for a repository, turning server
 * marker records into LabelModel objects. Every read and create path sends its marker through
 * BuildLabelModel, which fetches that label's code reviews and resolves its owner name through the
 * instance's shared mSeidNameResolver. The paged listing builds a query, runs it through the item
 * handler under organization authentication, and wraps the page with its offset. Writes go to
 * LabelsControl, and Delete first confirms the label through Get.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using Codice.CM.Common;
using Codice.CM.Common.Mount;
using Codice.CM.Common.Serialization;
using Codice.CM.Common.Serialization.Replication;
using Codice.CM.Common.Tree;
using Codice.CM.Interfaces;
using Codice.CM.Server;
using Codice.LogWrapper;
using Codice.Utils;

using PlasticPipe.Server;

using WebAdmin.WebApi.Models;
using WebAdmin.WebApi.Controllers.Queries.Impl;
using WebAdmin.WebApi.Requests;

namespace WebAdmin.WebApi.Controllers.Queries
{
    internal class LabelsQuery : ILabelsQuery
    {
        bool ILabelsQuery.Exists(RepId repId, string labelName, SEID seid, PlasticMethodCall methodCall)
        {
            return ObjectFinder.FindLabel(repId, labelName, seid, methodCall) != null;
        }
        
        bool ILabelsQuery.Exists(string organization, RepId repId, string labelName, SEID seid, PlasticMethodCall methodCall)
        {
            return ObjectFinder.FindLabel(organization, repId, labelName, seid, methodCall) != null;
        }

        bool ILabelsQuery.Exists(string organization, RepId repId, long labelId, SEID seid, PlasticMethodCall methodCall)
        {
            return ObjectFinder.FindLabelById(organization, repId, labelId, seid, methodCall) != null;
        }
        
        IEnumerable<LabelModel> ILabelsQuery.GetAll(
            string organization, RepId repId, DateTime? start, DateTime? end, SEID seid, PlasticMethodCall methodCall)
        {
            // Null start or end is passed straight to QueryBuilder. The Select below is lazy, so
            // BuildLabelModel and its per-label review lookup run only when the caller enumerates
            // the result, and run again on each enumeration.
            Query query = QueryBuilder.BuildDateIntervalQuery(EnumQueryObjectType.Marker, start, end);
            IEnumerable<MarkerExtendedInfo> labels = ObjectFinder.FindObjects<MarkerExtendedInfo>(organization, repId, query, seid, methodCall);
            return labels.Select(labelInfo => BuildLabelModel(
                organization, repId, labelInfo, false, mSeidNameResolver, seid, methodCall));
        }

        ModelWithOffset<LabelModel> ILabelsQuery.GetAll(
            string organization, RepId repId, string search, uint nextOffset, uint previousOffset, uint limit,
            LabelOrderByType orderBy, OrderByDirection orderByDirection, DateTime? start, DateTime? end,
            SEID seid, PlasticMethodCall methodCall)
        {
            // A nonzero previousOffset takes precedence and also selects
            // EnumQueryDirection.Previous below. For example, nextOffset 50 with previousOffset 0
            // queries from 50 going Next, while previousOffset 20 queries from 20 going Previous
            // whatever nextOffset is.
            uint offset = previousOffset != 0 ? previousOffset : nextOffset;
            Query query = QueryBuilder.BuildLabelQuery(search, offset, limit, orderBy, orderByDirection, start, end);

            QueryResultWithOffset result = AuthenticatedCall.RunForOrganization(
                organization,
                seid,
                methodCall,
                () => GetItemHandler().ExecuteSimpleQueryWithOffsetResult(
                    Codice.CM.Server.Organizations.GetOrganizationIdFromName(Codice.CM.Server.Organizations.GetIfConfigured(), organization),
                    repId, query, previousOffset == 0 ? EnumQueryDirection.Next : EnumQueryDirection.Previous, Constants.IMPLICIT_TRANSACTION,
                    seid, CmEnvironment.MachineName));

            // The cast assumes the handler returned a MarkerExtendedInfoArray; any other result
            // type throws InvalidCastException here.
            List<MarkerExtendedInfo> markers = ((MarkerExtendedInfoArray)result.Result).Data.Cast<MarkerExtendedInfo>().ToList();

            IEnumerable<LabelModel> labels = markers.Select(
                labelInfo => BuildLabelModel(organization, repId, labelInfo, false, mSeidNameResolver, seid, methodCall));

            return new ModelWithOffset<LabelModel>(labels, result, offset);
        }

        LabelModel ILabelsQuery.Get(RepId repId, string labelName, SEID seid, PlasticMethodCall methodCall)
        {
            // Forwards with string.Empty as the organization and with attribute values left out.
            return ((ILabelsQuery)this).Get(string.Empty, repId, labelName, false, seid, methodCall);
        }

        LabelModel ILabelsQuery.Get(
            string organization, RepId repId, string labelName, bool includeAttributeValues,
            SEID seid, PlasticMethodCall methodCall)
        {
            MarkerInfo labelInfo = ObjectFinder.FindLabel(organization, repId, labelName, seid, methodCall);

            if(labelInfo != null)
                return BuildLabelModel(
                    organization, repId, labelInfo,
                    includeAttributeValues, mSeidNameResolver, seid, methodCall);

            return null;
        }

        LabelModel ILabelsQuery.Get(string organization, RepId repId, long labelId, bool includeAttributeValues, SEID seid, PlasticMethodCall methodCall)
        {
            MarkerInfo labelInfo = ObjectFinder.FindLabelById(organization, repId, labelId, seid, methodCall);

            if(labelInfo != null)
                return BuildLabelModel(
                    organization, repId, labelInfo, includeAttributeValues, mSeidNameResolver, seid, methodCall);

            return null;
        }

        /// <summary>
        /// Makes one review-handler call per label, so building N labels costs N review queries
        /// plus N owner lookups. The organization id is recomputed from the name on every call.
        /// </summary>
        private static LabelModel BuildLabelModel(
            string organization, RepId repId, MarkerInfo labelInfo, bool includeAttributeValues,
            ISeidNameResolver seidNameResolver, SEID seid, PlasticMethodCall methodCall)
        {
            List<ReviewInfo> codeReviews = AuthenticatedCall.RunForOrganization(
                organization, seid, methodCall, () => GetReviewHandler().GetReviewsByTypeId(
                    Codice.CM.Server.Organizations.GetOrganizationIdFromName(Codice.CM.Server.Organizations.GetIfConfigured(), organization),
                    repId,
                    ObjectType.Marker,
                    labelInfo.Id,
                    Constants.IMPLICIT_TRANSACTION,
                    seid,
                    CmEnvironment.MachineName));

            string ownerName = seidNameResolver.ResolveSeidName(organization, labelInfo.Owner);

            // Stays null when attribute values are not requested, so the model then carries a null
            // AttributeValues rather than an empty array.
            AttributeValueModel[] attributeValues = null;
            if(includeAttributeValues)
                attributeValues = AttributesQuery.GetAppliedAttributeValuesForTarget(
                    organization, repId, AttributeTargetType.Label,
                    labelInfo.Name, labelInfo.Id, labelInfo.Id,
                    seid, methodCall).ToArray();

            // HasCodeReview, CodeReviewsCount and CodeReviewIds all come from the same review
            // list, so they always agree.
            return new LabelModel
            {
                Id = (int)labelInfo.Id,
                Name = labelInfo.Name,
                RepositoryId = repId.ToString(),
                Changeset = (int)labelInfo.Changeset,
                Owner = ownerName,
                Date = labelInfo.UtcTimeStamp,
                Comment = labelInfo.Comment,
                Type = "label",
                Guid = labelInfo.GUID,
                HasCodeReview = codeReviews.Any(),
                CodeReviewsCount = codeReviews.Count,
                CodeReviewIds = codeReviews.Select(info => info.Id).ToArray(),
                AttributeValues = attributeValues,
            };
        }

        LabelModel ILabelsQuery.Create(string organization, RepId repId, CreateLabelRequest createLabelRequest, SEID seid, PlasticMethodCall methodCall)
        {
            MarkerInfo labelInfo = LabelsControl.Create(organization, repId, createLabelRequest, seid, methodCall);

            return BuildLabelModel(organization, repId, labelInfo, false, mSeidNameResolver, seid, methodCall);
        }

        void ILabelsQuery.Rename(string organization, RepId repId, long labelId, string newName, SEID seid, PlasticMethodCall methodCall)
        {
            LabelsControl.Rename(organization, repId, labelId, newName, seid, methodCall);
        }

        /// <summary>
        /// Existence is checked with a separate lookup before LabelsControl.Delete. A missing id
        /// returns false without calling it.
        /// </summary>
        bool ILabelsQuery.Delete(string organization, RepId repId, long labelId, SEID seid, PlasticMethodCall methodCall)
        {
            if(((ILabelsQuery)this).Get(organization, repId, labelId, false, seid, methodCall) == null)
                return false;

            LabelsControl.Delete(organization, repId, labelId, seid, methodCall);
            return true;
        }

        public void CreateXLinkLabels(string orgName, string name, string comment, List<Xlink> xlinksInTree, SEID user, PlasticMethodCall methodCall)
        {
            LabelsControl.CreateXLinkLabels(orgName, name, comment, xlinksInTree, user, methodCall);
        }

        private static IServerReviewHandler GetReviewHandler()
        {
            return (IServerReviewHandler)ServiceGarage.Get().FindExternalService("ReviewHandler");
        }

        private static IServerItemHandler GetItemHandler()
        {
            return (IServerItemHandler)ServiceGarage.Get().FindExternalService("ItemHandler");
        }

        /// <summary>
        /// One resolver per LabelsQuery instance, shared by every call and passed into the static
        /// BuildLabelModel.
        /// </summary>
        readonly SeidNameResolver mSeidNameResolver = new SeidNameResolver();
    }
}
