/*
 * Two token listing scopes; OnlyCurrentUser is 0 and so the default value.
 */
namespace WebAdmin.WebApi.Models
{
    public enum ListAccessTokensOptions
    {
        OnlyCurrentUser,
        AllUsers
    }
}
