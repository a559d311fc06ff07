/*
 * Data holder for a built-in plug type; it adds the PlugType category to the name, display name
 * and description.
 */
using Codice.CM.Server.Devops;

namespace WebAdmin.DevOps.Models
{
    public class BuiltInPlugTypeModel
    {
        public string Name { get; set; }
        public string DisplayName { get; set; }
        public PlugType Type { get; set; }
        public string Description { get; set; }
    }
}
