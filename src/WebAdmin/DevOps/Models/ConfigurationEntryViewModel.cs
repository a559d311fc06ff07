/*
 * Pairs an untyped configuration entry with a Prefix string.
 */
namespace WebAdmin.DevOps.Models
{
    public class ConfigurationEntryViewModel
    {
        public string Prefix { get; set; }
        public object Entry { get; set; }
    }
}
