/*
 * Lowercase string values that name each kind of change a check-in request item may state.
 */
namespace WebAdmin.WebApi.Controllers.Checkin
{
    public static class CheckinRequestChangeType
    {
        public const string Added = "added";
        public const string Changed = "changed";
        public const string Moved = "moved";
        public const string Deleted = "deleted";
    }
}
