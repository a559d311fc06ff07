namespace WebAdmin.WebApi.Requests
{
    /// <summary>
    /// Download name and encryption key of a revision, sent in the body instead of the query.
    /// </summary>
    /// <param name="Item">Name given to the downloaded file</param>
    /// <param name="EncryptionKey">Key to decrypt the revision content</param>
    public record GetRevisionRequest(string Item, string EncryptionKey);
}
