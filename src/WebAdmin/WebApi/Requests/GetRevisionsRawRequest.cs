namespace WebAdmin.WebApi.Requests
{
    /// <summary>
    /// Represents a request to retrieve raw revisions.
    /// </summary>
    /// <param name="Revisions">An array of <see cref="RevisionRequestInfo"/> objects.</param>
    public record GetRevisionsRawRequest(RevisionRequestInfo[] Revisions);
}
