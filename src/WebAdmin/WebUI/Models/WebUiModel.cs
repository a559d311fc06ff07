/*
 * Data the web UI view receives: version, organization name, and encryption flag.
 */
namespace WebAdmin.WebUI.Models
{
    public class WebUiModel
    {
        public string Version { get; set; }
        public string OrganizationName { get; set; }
        public bool EncryptionEnabled { get; set; }
    }
}
