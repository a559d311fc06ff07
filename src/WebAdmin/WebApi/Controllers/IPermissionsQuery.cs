/*
 * Declares permission operations of an organization: reading, setting, updating and replacing the
 * permissions of an object, and checking a named permission for a user. Each member takes the
 * caller's SEID and the PlasticMethodCall.
 */
using System.Collections.Generic;

using Codice.CM.Common;

using PlasticPipe.Server;

using WebAdmin.WebApi.Models;

namespace WebAdmin.WebApi.Controllers
{
    public interface IPermissionsQuery
    {
        /// <summary>
        /// Sets four permission sets, granted, denied and their overrides, on an ObjectInfo for
        /// targetSeid.
        /// </summary>
        void SetPermissions(
            string organization,
            ObjectInfo objectInfo,
            SEID targetSeid,
            Permissions granted,
            Permissions denied,
            Permissions overrideGranted,
            Permissions overrideDenied,
            SEID seid,
            PlasticMethodCall methodCall);

        /// <summary>
        /// targetSeid is optional and defaults to null.
        /// </summary>
        PermissionsModel[] GetPermissions(
            string organization,
            PermissionsRequest request,
            SEID seid,
            PlasticMethodCall methodCall,
            SEID? targetSeid = null);

        /// <summary>
        /// Takes the whole request, like ReplacePermissions.
        /// </summary>
        void UpdatePermissions(
            string organization,
            PermissionsRequest request,
            SEID seid,
            PlasticMethodCall methodCall);

        /// <summary>
        /// Besides setting, hands back through out parameters the ObjectInfo, the models per SEID
        /// and a set of strings in invalidSEIDs.
        /// </summary>
        void SetPermissions(
            string organization,
            PermissionsRequest request,
            SEID seid,
            PlasticMethodCall methodCall,
            out ObjectInfo objectInfo,
            out Dictionary<SEID, PermissionsModel> permissionsModels,
            out HashSet<string> invalidSEIDs);

        /// <summary>
        /// Same parameters as UpdatePermissions.
        /// </summary>
        void ReplacePermissions(
            string organization,
            PermissionsRequest request,
            SEID seid,
            PlasticMethodCall methodCall);

        /// <summary>
        /// Takes the permission by name.
        /// </summary>
        void CheckPermissions(
            string orgName,
            string permissionName,
            SEID user,
            PlasticMethodCall methodCall);
    }
}
