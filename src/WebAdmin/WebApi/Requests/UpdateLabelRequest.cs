namespace WebAdmin.WebApi.Requests
{
    /// <summary>
    /// Rename a label or change its comment; a null field is left unchanged.
    /// </summary>
    /// <param name="Name">New name of the label</param>
    /// <param name="Comment">New comment of the label</param>
    public record UpdateLabelRequest(string Name, string Comment);
}
