namespace Codice.CM.Common
{
    /// <summary>
    /// Whose access tokens a listing returns; sent as one byte. Listing the tokens
    /// of every user needs an administrator.
    /// </summary>
    public enum ListAccessTokensOptions : byte
    {
        None = 0,
        OnlyCurrentUser = None,
        AllUsers = 1
    }
}
