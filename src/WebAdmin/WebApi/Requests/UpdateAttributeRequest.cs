namespace WebAdmin.WebApi.Requests
{
    /// <summary>
    /// Rename an attribute or change its comment; a blank field is left unchanged.
    /// </summary>
    /// <param name="Name">New name of the attribute</param>
    /// <param name="Comment">New comment of the attribute</param>
    public record UpdateAttributeRequest(string Name, string Comment);
}
