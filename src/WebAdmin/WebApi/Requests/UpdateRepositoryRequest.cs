namespace WebAdmin.WebApi.Requests
{
    /// <summary>
    /// Rename a repository; a null name leaves it unchanged.
    /// </summary>
    /// <param name="Name">New name of the repository</param>
    public record UpdateRepositoryRequest(string Name);
}
