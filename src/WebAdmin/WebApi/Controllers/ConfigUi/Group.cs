using System.Collections.Generic;

namespace WebAdmin.WebApi.Controllers.ConfigUi
{
    /// <summary>
    /// A named set of fields. Its name prefixes the qualified names of the fields it holds.
    /// </summary>
    public class Group
    {
        public string Name { get; set; }
        public string DisplayName { get; set; }
        public string Description { get; set; }
        public List<object> UIElements { get; set; }
    }
}
