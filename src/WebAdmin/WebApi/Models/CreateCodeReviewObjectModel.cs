using System;
using Newtonsoft.Json;

namespace WebAdmin.WebApi.Models
{
    /// <summary>
    /// Name, Id and Guid are alternative ways to pick a target. Guid overrides Id, and Id overrides
    /// Name, so only one needs to be sent.
    /// </summary>
    public record CreateCodeReviewObjectModel
    {
        /// <summary>
        /// Without [JsonRequired] an absent Type would quietly take the enum's default value.
        /// </summary>
        [JsonRequired]
        public CodeReviewTargetTypeEnum Type { get; init; }

        /// <summary>
        /// Name of the object. In case of repository revision the repository revision could be zero like `123` meaning revision in current branch or absolute revision within branches like `/main/780`
        /// </summary>
        public string Name { get; init; }

        /// <summary>
        /// Object ID. If you supply ID, then the name will be ignored. Prefer using Guid
        /// </summary>
        public long? Id { get; init; }

        /// <summary>
        /// Object GUID. If you supply GUID, then the rest of propterties will be ignored. This is the prefered way of specifying targets.
        /// </summary>
        public Guid? Guid { get; init; }
    }
}
