/*
 * Declares the label operations of a repository: existence checks, an unpaged and a paged listing,
 * lookups by name or id, create, rename, delete, and the creation of labels from xlinks. Each
 * member takes the caller's SEID and the PlasticMethodCall of the request.
 */
using System;
using System.Collections.Generic;

using Codice.CM.Common;
using Codice.CM.Common.Tree;

using PlasticPipe.Server;

using WebAdmin.WebApi.Controllers.Queries;
using WebAdmin.WebApi.Models;
using WebAdmin.WebApi.Requests;

namespace WebAdmin.WebApi.Controllers
{
    public interface ILabelsQuery
    {
        /// <summary>
        /// Checks a label by name without an organization name.
        /// </summary>
        bool Exists(RepId repId, string labelName, SEID seid, PlasticMethodCall methodCall);

        bool Exists(
            string organization,
            RepId repId,
            string labelName,
            SEID seid,
            PlasticMethodCall methodCall);

        /// <summary>
        /// Checks a label by its long id.
        /// </summary>
        bool Exists(
            string organization,
            RepId repId,
            long labelId,
            SEID seid,
            PlasticMethodCall methodCall);

        /// <summary>
        /// Unpaged listing bounded by a nullable start and end.
        /// </summary>
        IEnumerable<LabelModel> GetAll(
            string organization,
            RepId repId,
            DateTime? start,
            DateTime? end,
            SEID seid,
            PlasticMethodCall methodCall);

        /// <summary>
        /// Paged listing: offsets and limit place the page, LabelOrderByType and the direction
        /// order it, and the dates bound it.
        /// </summary>
        ModelWithOffset<LabelModel> GetAll(
            string organization,
            RepId repId,
            string search,
            uint nextOffset,
            uint previousOffset,
            uint limit,
            LabelOrderByType orderBy,
            OrderByDirection orderByDirection,
            DateTime? start,
            DateTime? end,
            SEID seid,
            PlasticMethodCall methodCall);

        /// <summary>
        /// Lookup by name without an organization name or attribute values.
        /// </summary>
        LabelModel Get(RepId repId, string labelName, SEID seid, PlasticMethodCall methodCall);

        /// <summary>
        /// includeAttributeValues asks for the label's attribute values.
        /// </summary>
        LabelModel Get(
            string organization,
            RepId repId,
            string labelName,
            bool includeAttributeValues,
            SEID seid,
            PlasticMethodCall methodCall);

        /// <summary>
        /// Same lookup, with the label addressed by its long id.
        /// </summary>
        LabelModel Get(
            string organization,
            RepId repId,
            long labelId,
            bool includeAttributeValues,
            SEID seid,
            PlasticMethodCall methodCall);

        /// <summary>
        /// All creation data comes in a CreateLabelRequest.
        /// </summary>
        LabelModel Create(
            string organization,
            RepId repId,
            CreateLabelRequest createLabelRequest,
            SEID seid,
            PlasticMethodCall methodCall);

        /// <summary>
        /// Renames the label given by id to newName.
        /// </summary>
        void Rename(
            string organization,
            RepId repId,
            long labelId,
            string newName,
            SEID seid,
            PlasticMethodCall methodCall);

        /// <summary>
        /// Returns a bool for the deletion.
        /// </summary>
        bool Delete(
            string organization,
            RepId repId,
            long labelId,
            SEID seid,
            PlasticMethodCall methodCall);

        /// <summary>
        /// Takes the xlinks of a tree as xlinksInTree with a name and comment; unlike the other
        /// members it takes no RepId.
        /// </summary>
        void CreateXLinkLabels(
            string orgName,
            string name,
            string comment,
            List<Xlink> xlinksInTree,
            SEID user,
            PlasticMethodCall methodCall);
    }
}
