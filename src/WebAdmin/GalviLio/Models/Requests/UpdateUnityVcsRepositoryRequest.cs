/*
 * Carries the body for updating a repository. It accepts exactly one kind of change: a project
 * move, or a rename and/or a reactivation. Validate turns each broken rule into a ValidationResult
 * that names the fields involved.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;

using WebAdmin.Attributes;

using System.ComponentModel.DataAnnotations;


namespace WebAdmin.GalviLio.Models.Requests
{
    public class UpdateUnityVcsRepositoryRequest : IValidatableObject
    {
        [JsonProperty("newName")]
        [RepositoryName]
        public string NewName { get; set; }

        [JsonProperty("newProjectGuid")]
        public Guid? NewProjectGuid { get; set; }

        [JsonProperty("reactivate")]
        public bool? Reactivate { get; set; }

        [JsonProperty("resetPermissionOverride")]
        public bool? ResetPermissionOverride { get; set; }

        public IEnumerable<ValidationResult> Validate(ValidationContext validationContext)
        {
            bool newNameIsSet = NewName != null;
            bool newProjectGuidIsSet = NewProjectGuid != null;
            bool reactivateIsSet = Reactivate != null;

            // ResetPermissionOverride does not count here, so a body holding only that field
            // fails. The yield break skips the other checks, since none of them can apply.
            if (!newNameIsSet && !newProjectGuidIsSet && !reactivateIsSet)
            {
                yield return new ValidationResult(
                    "One of 'newName', 'newProjectGuid' or 'reactivate' must be set",
                    new[] { "NewName", "NewProjectGuid", "Reactivate" });
                yield break;
            }

            // A project move cannot be combined with anything else. For example, setting
            // newProjectGuid and reactivate reports NewProjectGuid and Reactivate as the offending
            // members.
            if (newProjectGuidIsSet &&
                (newNameIsSet || reactivateIsSet))
            {
                yield return new ValidationResult(
                    "'newProjectGuid' cannot be set at the same time as 'newName' or 'reactivate'",
                    GetVariableNames(newNameIsSet, newProjectGuidIsSet, reactivateIsSet));
            }

            // A name that is present but blank is rejected, even when the other rules have already
            // produced errors.
            if (newNameIsSet &&
                string.IsNullOrWhiteSpace(NewName))
            {
                yield return new ValidationResult(
                        "'newName' field cannot be empty",
                        new[] { "NewName" });
            }

            if (reactivateIsSet)
            {
                // Reactivate works only as a request to reactivate, so an explicit false is an
                // error rather than a no-op.
                if (!Reactivate.Value)
                {
                    yield return new ValidationResult(
                        "'reactivate' should be true",
                        new[] { "Reactivate" });
                }
            }
        }

        /// <summary>
        /// Yields the member names of the fields that are set, in a fixed order, for use in the
        /// conflict error.
        /// </summary>
        static IEnumerable<string> GetVariableNames(
            bool newName,
            bool newProjectGuid,
            bool reactivate)
        {
            if (newName)
            {
                yield return "NewName";
            }

            if (newProjectGuid)
            {
                yield return "NewProjectGuid";
            }

            if (reactivate)
            {
                yield return "Reactivate";
            }
        }
    }
}
