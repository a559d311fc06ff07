using System.Collections.Generic;

namespace WebAdmin.WebApi.Controllers.ConfigUi
{
    /// <summary>
    /// The values a configuration form holds, keyed by qualified name, in form order.
    /// </summary>
    public class ConfigResult
    {
        public Dictionary<string, string> Values { get; } = new Dictionary<string, string>();
    }
}
