/*
 * Holds the authentication scheme name as a single compile-time constant.
 */
namespace WebAdmin
{
    public static class AuthenticationScheme
    {
        public const string Name = "CodiceCookieAuthenticationScheme";
    }
}
