using System;
using System.Collections.Generic;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Authorization;
using Codice.CM.Common;

using PlasticPipe.Server;

using WebAdmin.WebApi.Models;
using WebAdmin.WebApi.Requests;
using WebAdmin.WebApi.Controllers.Queries;

namespace WebAdmin.WebApi.Controllers
{
#if !UNITY_WEBAPI_NETFULL
    [ApiController]
    [Authorize]
    [Area("WebApi")]
    [Route("api/v2/organizations/{orgName}/repositories/{repoName}/attributes")]
    [Consumes("application/json")]
    [Produces("application/json")]
#endif
    public class AttributesControllerV2 :
        ControllerBase
    {
        public AttributesControllerV2(IAttributesQuery attributesQuery, IItemsQuery itemsQuery)
        {
            mAttributesQuery = attributesQuery;
            mItemsQuery = itemsQuery;
        }

#if !UNITY_WEBAPI_NETFULL
        [HttpGet]
        [ProducesResponseType(typeof(ModelWithOffset<AttributeModel>), 200)]
        [ProducesResponseType(401)]
        [ProducesResponseType(404)]
        [ProducesErrorResponseType(typeof(ErrorResponse))]
#endif
        public IActionResult GetAll(
            // Required
#if !UNITY_WEBAPI_NETFULL
            [FromRoute]
#endif
            string orgName,
#if !UNITY_WEBAPI_NETFULL
            [FromRoute]
#endif
            string repoName,
            // Optional
#if !UNITY_WEBAPI_NETFULL
            [FromQuery]
#endif
            string search = null,
#if !UNITY_WEBAPI_NETFULL
            [FromQuery]
#endif
            uint nextOffset = 0,
#if !UNITY_WEBAPI_NETFULL
            [FromQuery]
#endif
            uint previousOffset = 0,
#if !UNITY_WEBAPI_NETFULL
            [FromQuery]
#endif
            uint limit = 0,
#if !UNITY_WEBAPI_NETFULL
            [FromQuery]
#endif
            DateTimeOffset? filterStartDate = null,
#if !UNITY_WEBAPI_NETFULL
            [FromQuery]
#endif
            DateTimeOffset? filterEndDate = null,
#if !UNITY_WEBAPI_NETFULL
            [FromQuery]
#endif
            string[] filterOwners = null,
#if !UNITY_WEBAPI_NETFULL
            [FromQuery]
#endif
            AttributeOrderByType orderByType = AttributeOrderByType.Date,
#if !UNITY_WEBAPI_NETFULL
            [FromQuery]
#endif
            OrderByDirection orderByDirection = OrderByDirection.None)
        {
            PlasticMethodCall plasticMethodCall = PlasticMethodCallHttpContextStorage.GetPlasticMethodCallFromHttpContext(HttpContext);
            var seid = PlasticSeidHttpContextStorage.FetchSeid(HttpContext);
            var repId = PlasticRepIdHttpContextStorage.FetchRepId(HttpContext, repoName);

            var attributes = mAttributesQuery.GetAttributes(
                orgName,
                repId,
                search,
                nextOffset,
                previousOffset,
                limit,
                orderByType,
                orderByDirection,
                UtcDate.GetFromOffset(filterStartDate),
                UtcDate.GetFromOffset(filterEndDate),
                filterOwners,
                seid,
                plasticMethodCall);

            return Ok(attributes);
        }

#if !UNITY_WEBAPI_NETFULL
        [HttpGet("{attributeNameOrId}")]
        [ProducesResponseType(typeof(AttributeModel), 200)]
        [ProducesResponseType(401)]
        [ProducesResponseType(404)]
        [ProducesErrorResponseType(typeof(ErrorResponse))]
#endif
        public IActionResult Get(
            // Required
#if !UNITY_WEBAPI_NETFULL
            [FromRoute]
#endif
            string orgName,
#if !UNITY_WEBAPI_NETFULL
            [FromRoute]
#endif
            string repoName,
            // Required
#if !UNITY_WEBAPI_NETFULL
            [FromRoute]
#endif
            string attributeNameOrId)
        {
            PlasticMethodCall plasticMethodCall = PlasticMethodCallHttpContextStorage.GetPlasticMethodCallFromHttpContext(HttpContext);
            var seid = PlasticSeidHttpContextStorage.FetchSeid(HttpContext);
            var repId = PlasticRepIdHttpContextStorage.FetchRepId(HttpContext, repoName);

            AttributeModel attribute;

            if (long.TryParse(attributeNameOrId, out long attrId))
            {
                attribute = mAttributesQuery.GetAttribute(orgName, repId, attrId, seid, plasticMethodCall);
            }
            else
            {
                attribute = mAttributesQuery.GetAttribute(orgName, repId, attributeNameOrId, seid, plasticMethodCall);
            }

            if (attribute == null)
            {
                return NotFound("The attribute " + attributeNameOrId + " was not found");
            }
            
            return Ok(attribute);
        }

#if !UNITY_WEBAPI_NETFULL
        [HttpGet("{requestTargetType}/{targetNameOrId}")]
        [ProducesResponseType(typeof(AttributeValueModel), 200)]
        [ProducesResponseType(401)]
        [ProducesResponseType(404)]
#endif
        public IActionResult GetForObject(
            // Required
#if !UNITY_WEBAPI_NETFULL
            [FromRoute]
#endif
            string orgName,
#if !UNITY_WEBAPI_NETFULL
            [FromRoute]
#endif
            string repoName,
            // Required
#if !UNITY_WEBAPI_NETFULL
            [FromRoute]
#endif
            AttributeRequestTargetType requestTargetType,
            // Required
#if !UNITY_WEBAPI_NETFULL
            [FromRoute]
#endif
            string targetNameOrId)
        {
            PlasticMethodCall plasticMethodCall = PlasticMethodCallHttpContextStorage.GetPlasticMethodCallFromHttpContext(HttpContext);
            var seid = PlasticSeidHttpContextStorage.FetchSeid(HttpContext);
            var repId = PlasticRepIdHttpContextStorage.FetchRepId(HttpContext, repoName);

            AttributeTargetType targetType = GetTargetType(requestTargetType);

            AttributeTargetInfo targetInfo = mAttributesQuery.GetTargetObjectInfo(
                orgName,
                repId,
                targetType,
                targetNameOrId,
                seid,
                plasticMethodCall);

            if (targetInfo == null)
            {
                return NotFound($"The {targetType} '{targetNameOrId}' was not found");
            }

            return Ok(new
            {
                Attributes = mAttributesQuery.GetAppliedAttributeValuesForObject(
                    orgName, repId,
                    targetInfo,
                    seid, plasticMethodCall)
            });
        }

#if !UNITY_WEBAPI_NETFULL
        [HttpDelete("{requestTargetType}/{targetNameOrId}/{attributeNameOrId}")]
        [ProducesResponseType(204)]
        [ProducesResponseType(401)]
        [ProducesResponseType(404)]
#endif
        public IActionResult DeleteForObject(
            // Required
#if !UNITY_WEBAPI_NETFULL
            [FromRoute]
#endif
            string orgName,
#if !UNITY_WEBAPI_NETFULL
            [FromRoute]
#endif
            string repoName,
            // Required
#if !UNITY_WEBAPI_NETFULL
            [FromRoute]
#endif
            AttributeRequestTargetType requestTargetType,
            // Required
#if !UNITY_WEBAPI_NETFULL
            [FromRoute]
#endif
            string targetNameOrId,
            // Required
#if !UNITY_WEBAPI_NETFULL
            [FromRoute]
#endif
            string attributeNameOrId)
        {
            PlasticMethodCall plasticMethodCall = PlasticMethodCallHttpContextStorage.GetPlasticMethodCallFromHttpContext(HttpContext);
            var seid = PlasticSeidHttpContextStorage.FetchSeid(HttpContext);
            var repId = PlasticRepIdHttpContextStorage.FetchRepId(HttpContext, repoName);

            AttributeTargetType targetType = GetTargetType(requestTargetType);

            AttributeTargetInfo targetInfo = mAttributesQuery.GetTargetObjectInfo(
                orgName,
                repId,
                targetType,
                targetNameOrId,
                seid,
                plasticMethodCall);

            if (targetInfo == null)
            {
                return NotFound($"The {targetType} '{targetNameOrId}' was not found");
            }

            AttributeModel attribute;

            if (long.TryParse(attributeNameOrId, out long attrId))
            {
                attribute = mAttributesQuery.GetAttribute(orgName, repId, attrId, seid, plasticMethodCall);
            }
            else
            {
                attribute = mAttributesQuery.GetAttribute(orgName, repId, attributeNameOrId, seid, plasticMethodCall);
            }

            if (attribute == null)
            {
                return NotFound("The attribute " + attributeNameOrId + " was not found");
            }

            mAttributesQuery.RemoveAppliedAttributeValueForObject(
                orgName, repId,
                targetInfo.ObjId, attribute.Id,
                seid, plasticMethodCall);

            return NoContent();
        }

#if !UNITY_WEBAPI_NETFULL
        [HttpPut("{requestTargetType}/{targetNameOrId}/{attributeNameOrId}")]
        [ProducesResponseType(typeof(AttributeValueModel), 200)]
        [ProducesResponseType(typeof(AttributeValueModel), 201)]
        [ProducesResponseType(400)]
        [ProducesResponseType(401)]
        [ProducesResponseType(404)]
        [ProducesErrorResponseType(typeof(ErrorResponse))]
#endif
        public IActionResult ApplyAttributeValue(
            // Required
#if !UNITY_WEBAPI_NETFULL
            [FromRoute] 
#endif
            string orgName,
#if !UNITY_WEBAPI_NETFULL
            [FromRoute] 
#endif
            string repoName,
            // Required
#if !UNITY_WEBAPI_NETFULL
            [FromRoute] 
#endif
            AttributeRequestTargetType requestTargetType,
            // Required
#if !UNITY_WEBAPI_NETFULL
            [FromRoute] 
#endif
            string targetNameOrId,
            // Required
#if !UNITY_WEBAPI_NETFULL
            [FromRoute] 
#endif
            string attributeNameOrId,
            // Required
#if !UNITY_WEBAPI_NETFULL
            [FromBody] 
#endif
            ApplyAttributeRequest request)
        {
            PlasticMethodCall plasticMethodCall = PlasticMethodCallHttpContextStorage.GetPlasticMethodCallFromHttpContext(HttpContext);
            var seid = PlasticSeidHttpContextStorage.FetchSeid(HttpContext);
            var repId = PlasticRepIdHttpContextStorage.FetchRepId(HttpContext, repoName);

            AttributeTargetType targetType = GetTargetType(requestTargetType);

            AttributeTargetInfo targetInfo = mAttributesQuery.GetTargetObjectInfo(
                orgName,
                repId,
                targetType,
                targetNameOrId,
                seid,
                plasticMethodCall);

            if (targetInfo == null)
            {
                return NotFound($"The {targetType} '{targetNameOrId}' was not found");
            }

            AttributeModel attribute;

            if (long.TryParse(attributeNameOrId, out long attrId))
            {
                attribute = mAttributesQuery.GetAttribute(orgName, repId, attrId, seid, plasticMethodCall);
            }
            else
            {
                attribute = mAttributesQuery.GetAttribute(orgName, repId, attributeNameOrId, seid, plasticMethodCall);
            }

            if (attribute == null)
            {
                return NotFound("The attribute " + attributeNameOrId + " was not found");
            }

            bool created = mAttributesQuery.ApplyAttributeValueForObject(
                    orgName, repId,
                    attribute, targetInfo,
                    request.Value,
                    seid, plasticMethodCall,
                    out var attributeValue);

            if (created)
            {
                return CreatedAtAction(
                    nameof(GetForObject),
                    new { orgName, repoName,
                        requestTargetType = GetTargetType(requestTargetType).ToString().ToLower(), targetNameOrId },
                    attributeValue);
            }

            return Ok(attributeValue);
        }

#if !UNITY_WEBAPI_NETFULL
        [HttpPost]
        [ProducesResponseType(typeof(AttributeValueModel), 200)]
        [ProducesResponseType(400)]
        [ProducesResponseType(401)]
        [ProducesResponseType(404)]
        [ProducesErrorResponseType(typeof(ErrorResponse))]
#endif
        public IActionResult CreateAttribute(
            // Required
#if !UNITY_WEBAPI_NETFULL
            [FromRoute] 
#endif
            string orgName,
#if !UNITY_WEBAPI_NETFULL
            [FromRoute] 
#endif
            string repoName,
            // Required
#if !UNITY_WEBAPI_NETFULL
            [FromBody] 
#endif
            NewAttributeRequest request)
        {
            PlasticMethodCall plasticMethodCall = PlasticMethodCallHttpContextStorage.GetPlasticMethodCallFromHttpContext(HttpContext);
            var seid = PlasticSeidHttpContextStorage.FetchSeid(HttpContext);
            var repId = PlasticRepIdHttpContextStorage.FetchRepId(HttpContext, repoName);

            AttributeModel existing = mAttributesQuery.GetAttribute(
                orgName, repId, request.Name, seid,
                plasticMethodCall);

            if (existing != null)
            {
                return Conflict(new ProblemDetails
                {
                    Status = StatusCodes.Status409Conflict,
                    Title = "Attribute with name '" + request.Name + "' already exists",
                    Type = "ATT_ALREADY_EXISTS"
                });
            }

            var createdAttribute = mAttributesQuery.CreateAttribute(orgName,
                repId,
                request.Name,
                request.Comment,
                seid,
                plasticMethodCall);

            return CreatedAtAction(
                nameof(Get),
                new { orgName, repoName, attributeNameOrId = createdAttribute.Id },
                createdAttribute);
        }

#if !UNITY_WEBAPI_NETFULL
        [HttpPatch("{attributeNameOrId}")]
        [ProducesResponseType(typeof(AttributeModel), 200)]
        [ProducesResponseType(401)]
        [ProducesResponseType(404)]
        [ProducesErrorResponseType(typeof(ErrorResponse))]
#endif
        public IActionResult UpdateAttribute(
            // Required
#if !UNITY_WEBAPI_NETFULL
            [FromRoute] 
#endif
            string orgName,
#if !UNITY_WEBAPI_NETFULL
            [FromRoute] 
#endif
            string repoName,
            // Required
#if !UNITY_WEBAPI_NETFULL
            [FromRoute] 
#endif
            string attributeNameOrId,
            // Required
#if !UNITY_WEBAPI_NETFULL
            [FromBody] 
#endif
            UpdateAttributeRequest request)
        {
            PlasticMethodCall plasticMethodCall = PlasticMethodCallHttpContextStorage.GetPlasticMethodCallFromHttpContext(HttpContext);
            var seid = PlasticSeidHttpContextStorage.FetchSeid(HttpContext);
            var repId = PlasticRepIdHttpContextStorage.FetchRepId(HttpContext, repoName);

            AttributeModel attribute;

            if (long.TryParse(attributeNameOrId, out long attrId))
            {
                attribute = mAttributesQuery.GetAttribute(orgName, repId, attrId, seid, plasticMethodCall);
            }
            else
            {
                attribute = mAttributesQuery.GetAttribute(orgName, repId, attributeNameOrId, seid, plasticMethodCall);
            }

            if (attribute == null)
            {
                return NotFound("The attribute " + attributeNameOrId + " was not found");
            }

            if (!string.IsNullOrWhiteSpace(request.Name) && attribute.Name != request.Name)
            {
                mAttributesQuery.RenameAttribute(orgName, repId, attribute.Id, request.Name, seid, plasticMethodCall);
                attribute = attribute with { Name = request.Name };
            }
            
            if (!string.IsNullOrWhiteSpace(request.Comment) && attribute.Comment != request.Comment)
            {
                mItemsQuery.UpdateObject(orgName, repId, request.Comment, attribute.Id, seid, plasticMethodCall);
                attribute = attribute with { Comment = request.Comment };
            }

            return Ok(attribute);
        }

#if !UNITY_WEBAPI_NETFULL
        [HttpDelete("{attributeNameOrId}")]
        [ProducesResponseType(204)]
        [ProducesResponseType(401)]
        [ProducesResponseType(404)]
        [ProducesErrorResponseType(typeof(ErrorResponse))]
#endif
        public IActionResult DeleteAttribute(
            // Required
#if !UNITY_WEBAPI_NETFULL
            [FromRoute] 
#endif
            string orgName,
#if !UNITY_WEBAPI_NETFULL
            [FromRoute] 
#endif
            string repoName,
            // Required
#if !UNITY_WEBAPI_NETFULL
            [FromRoute]
#endif
            string attributeNameOrId)
        {
            PlasticMethodCall plasticMethodCall = PlasticMethodCallHttpContextStorage.GetPlasticMethodCallFromHttpContext(HttpContext);
            var seid = PlasticSeidHttpContextStorage.FetchSeid(HttpContext);
            var repId = PlasticRepIdHttpContextStorage.FetchRepId(HttpContext, repoName);

            AttributeModel attribute;

            if (long.TryParse(attributeNameOrId, out long attrId))
            {
                attribute = mAttributesQuery.GetAttribute(orgName, repId, attrId, seid, plasticMethodCall);
            }
            else
            {
                attribute = mAttributesQuery.GetAttribute(orgName, repId, attributeNameOrId, seid, plasticMethodCall);
            }

            if (attribute != null) 
            {
                mAttributesQuery.DeleteAttribute(orgName, repId, attribute.Id, seid, plasticMethodCall);
            }

            return NoContent();
        }

#if !UNITY_WEBAPI_NETFULL
        [HttpDelete]
        [ProducesResponseType(typeof(BatchResponse), 207)]
        [ProducesResponseType(401)]
        [ProducesResponseType(404)]
        [ProducesErrorResponseType(typeof(ErrorResponse))]
#endif
        public IActionResult DeleteManyAttributes(
            // Required
#if !UNITY_WEBAPI_NETFULL
            [FromRoute]
#endif
            string orgName,
#if !UNITY_WEBAPI_NETFULL
            [FromRoute]
#endif
            string repoName,
            // Required
#if !UNITY_WEBAPI_NETFULL
            [FromQuery]
#endif
            string[] attributeNamesOrIds)
        {
            PlasticMethodCall plasticMethodCall = PlasticMethodCallHttpContextStorage.GetPlasticMethodCallFromHttpContext(HttpContext);
            var seid = PlasticSeidHttpContextStorage.FetchSeid(HttpContext);
            var repId = PlasticRepIdHttpContextStorage.FetchRepId(HttpContext, repoName);

            var failures = new List<BatchFailure>();

            foreach (var attributeNameOrId in attributeNamesOrIds)
            {
                bool isId = false;
                long attributeId = -1;
                try
                {
                    isId = long.TryParse(attributeNameOrId, out attributeId);

                    AttributeModel attribute;
                    if (isId)
                    {
                        attribute = mAttributesQuery.GetAttribute(orgName, repId, attributeId, seid, plasticMethodCall);
                    }
                    else
                    {
                        attribute = mAttributesQuery.GetAttribute(orgName, repId, attributeNameOrId, seid, plasticMethodCall);
                    }

                    if (attribute != null)
                    {
                        mAttributesQuery.DeleteAttribute(orgName, repId, attribute.Id, seid, plasticMethodCall);
                    }
                }
                catch (CmSecurityAclException accessEx)
                {
                    failures.Add(new BatchFailure(
                        isId ? attributeId : null,
                        isId ? null : attributeNameOrId,
                        StatusCodes.Status403Forbidden,
                        accessEx.Message));
                }
                catch (Exception ex)
                {
                    failures.Add(new BatchFailure(
                        isId ? attributeId : null,
                        isId ? null : attributeNameOrId,
                        StatusCodes.Status500InternalServerError,
                        ex.Message));
                }
            }

            return failures.Count == 0
                ? NoContent()
                : StatusCode(StatusCodes.Status207MultiStatus, new BatchResponse(failures));
        }

        private static AttributeTargetType GetTargetType(AttributeRequestTargetType requestTargetType)
        {
            switch (requestTargetType)
            {
                case AttributeRequestTargetType.Branches:
                    return AttributeTargetType.Branch;
                case AttributeRequestTargetType.Changesets:
                    return AttributeTargetType.Changeset;
                case AttributeRequestTargetType.Labels:
                    return AttributeTargetType.Label;
            }

            throw new BadHttpRequestException($"Unexpected object type '{requestTargetType}'");
        }

        readonly IAttributesQuery mAttributesQuery;
        readonly IItemsQuery mItemsQuery;
    }
}
