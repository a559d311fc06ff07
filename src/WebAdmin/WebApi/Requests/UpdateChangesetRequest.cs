namespace WebAdmin.WebApi.Requests
{
    /// <summary>
    /// Change the comment of a changeset; a null comment leaves it unchanged.
    /// </summary>
    /// <param name="Comment">New comment of the changeset</param>
    public record UpdateChangesetRequest(string Comment);
}
