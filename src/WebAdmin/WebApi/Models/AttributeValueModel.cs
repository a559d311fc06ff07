using System;

namespace WebAdmin.WebApi.Models
{
    /// <summary>
    /// The value of an attribute applied to an object.
    /// </summary>
    public record AttributeValueModel(
        long Id,
        string Name,
        string Comment,
        AttributeTargetModel Target,
        string Value,
        DateTime Timestamp);
}
