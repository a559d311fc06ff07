/*
 * Carries the body for updating a project. Both fields are optional, and Validate adds one rule
 * that the attributes do not express.
 */
using System.Collections.Generic;

using Newtonsoft.Json;

using WebAdmin.Attributes;

using System.ComponentModel.DataAnnotations;

namespace WebAdmin.GalviLio.Models.Requests
{
    public class UpdateUnityProjectRequest : IValidatableObject
    {
        [JsonProperty("newName")]
        [MaxLength(255)]
        [RepositoryName]
        public string NewName { get; set; }

        [JsonProperty("reactivate")]
        public bool? Reactivate { get; set; }

        public IEnumerable<ValidationResult> Validate(ValidationContext validationContext)
        {
            // A null NewName means no rename and passes; only a value that is present but blank,
            // such as "  ", is rejected.
            if (NewName != null &&
                string.IsNullOrWhiteSpace(NewName))
            {
                yield return new ValidationResult(
                        "'newName' field cannot be empty",
                        new[] { "NewName" });
            }
        }
    }
}
