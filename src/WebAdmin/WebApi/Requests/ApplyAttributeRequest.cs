using System.ComponentModel.DataAnnotations;

namespace WebAdmin.WebApi.Requests
{
    /// <summary>
    /// Apply a new attribute value
    /// </summary>
    /// <param name="Value">Value of the attribute</param>
    public record ApplyAttributeRequest([Required] string Value);
}
