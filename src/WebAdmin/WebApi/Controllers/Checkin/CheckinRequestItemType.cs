/*
 * Lowercase string values that name each kind of item a check-in request may carry.
 */
namespace WebAdmin.WebApi.Controllers.Checkin
{
    public static class CheckinRequestItemType
    {
        public const string Symlink = "symlink";
        public const string Text = "text";
        public const string Bin = "bin";
        public const string Dir = "dir";
    }
}
