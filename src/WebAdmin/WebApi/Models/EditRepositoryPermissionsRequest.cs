/*
 * Request body that carries a required list of permission edits, each holding user and group
 * strings and a required permission set.
 */
using Newtonsoft.Json;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;

namespace WebAdmin.WebApi.Models
{
    public class EditRepositoryPermissionsRequest
    {
        [Required]
        [JsonProperty("permissionsToEdit")]
        public List<SeidWithPermissions> PermissionsToEdit { get; set; }

        public class SeidWithPermissions
        {
            [JsonProperty("user")]
            public string User { get; set; }

            [JsonProperty("group")]
            public string Group { get; set; }

            /// <summary>
            /// Json.NET ignores DataAnnotations Required, so only validation that reads these
            /// attributes enforces it.
            /// </summary>
            [Required]
            [JsonProperty("permissions")]
            public PermissionSet NewPermissionSet { get; set; }
        }
    }
}
