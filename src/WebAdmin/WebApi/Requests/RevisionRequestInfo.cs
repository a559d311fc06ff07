namespace WebAdmin.WebApi.Requests
{
    /// <summary>
    /// One revision of a raw revisions request.
    /// </summary>
    /// <param name="Id">Revision identifier</param>
    /// <param name="Item">Name given to the revision part</param>
    public record RevisionRequestInfo(long Id, string Item);
}
