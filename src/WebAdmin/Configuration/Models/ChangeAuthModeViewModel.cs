/*
 * Carries the authentication working mode chosen in the UI, and any initializer must set it.
 */
using Codice.CM.Common;

namespace WebAdmin.Configuration.Models
{
    public class ChangeAuthModeViewModel
    {
        public required SEIDWorkingMode Mode { get; set; }
    }
}
