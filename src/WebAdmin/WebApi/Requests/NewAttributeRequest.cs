using System.ComponentModel.DataAnnotations;

namespace WebAdmin.WebApi.Requests
{
    /// <summary>
    /// Create a new attribute
    /// </summary>
    /// <param name="Name">Name of the attribute</param>
    /// <param name="Comment">Comment of the attribute</param>
    public record NewAttributeRequest([Required] string Name, string Comment);
}
