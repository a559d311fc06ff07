/*
 * Holds a JSON request that names a user or group by "seid" and gives lists of allowed and denied
 * permission names, which are validated and then combined into Permissions flag values.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.Linq;
using Codice.CM.Common;
using Newtonsoft.Json;

namespace WebAdmin.GalviLio.Models.Requests
{
    public class SetPlasticPermissionsRequest
    {
        [JsonProperty("seid")]
        [Required]
        public string UserOrGroupIdentifier { get; set; }
        /// <summary>
        /// Not marked Required, so a request may arrive with this object null.
        /// </summary>
        [JsonProperty("permissions")]
        public PermissionsInformation Permissions { get; set; }

        public class PermissionsInformation
        {
            [JsonProperty("allowed-permissions")]
            [Required]
            [ValidPermissions]
            public List<string> AllowedPermissions { get; set; }
            [JsonProperty("denied-permissions")]
            [Required]
            [ValidPermissions]
            public List<string> DeniedPermissions { get; set; }

            public Permissions GetAllowed()
            {
                return GetPermissions(AllowedPermissions);
            }
            
            public Permissions GetDenied()
            {
                return GetPermissions(DeniedPermissions);
            }

            /// <summary>
            /// Starts from NO_PERMISSIONS and ORs in each name parsed case-insensitively, so
            /// duplicate names change nothing and an empty list gives NO_PERMISSIONS; an
            /// unrecognised name makes Enum.Parse throw.
            /// </summary>
            Permissions GetPermissions(List<string> permissions)
            {
                return permissions.Aggregate(Codice.CM.Common.Permissions.NO_PERMISSIONS,
                    (current, perm) => current | Enum.Parse<Permissions>(perm, true));
            }
        }
    }
}
