/*
 * Options that name a form, its buttons, a cookie and the endpoint used to save form session
 * state.
 */
namespace WebAdmin.DevOps.Models
{
    public class SaveFormSessionOptions
    {
        public string ButtonIds { get; set; }
        public string CookieName { get; set; }
        public bool RestoreScrollPosition { get; set; }
        public string SaveSessionEndPoint { get; set; }
        public string FormId { get; set; }
    }
}
