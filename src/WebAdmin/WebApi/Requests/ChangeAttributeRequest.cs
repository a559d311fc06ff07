using System.ComponentModel.DataAnnotations;

using WebAdmin.WebApi.Models;

namespace WebAdmin.WebApi.Requests
{
    /// <summary>
    /// Set the value of an attribute on a branch, label or changeset
    /// </summary>
    /// <param name="TargetType">Type of the object the attribute is set on</param>
    /// <param name="TargetName">Name of the object the attribute is set on</param>
    /// <param name="Value">Value of the attribute</param>
    public record ChangeAttributeRequest(
        [Required] AttributeTargetType TargetType,
        [Required] string TargetName,
        [Required] string Value);
}
