using System.Collections.Generic;

using Codice.CM.Server.Devops;

using WebAdmin.WebApi.Controllers.Config;
using WebAdmin.WebApi.Controllers.Template;
using WebAdmin.WebApi.Models;

namespace WebAdmin.WebApi.Controllers.ConfigUi
{
    /// <summary>
    /// The configuration form of a plug: plain fields and groups, with nothing to pick from other
    /// configurations.
    /// </summary>
    public static class PlugConfigUIBuilder
    {
        public static List<object> BuildPlugUI(
            List<TemplateEntry> templateEntries,
            List<ConfigEntry> configEntries)
        {
            return ConfigUIBuilder.BuildUI(
                templateEntries,
                configEntries,
                new List<UserApiKey>(),
                new Dictionary<PlugType, string[]>(),
                new string[0]);
        }
    }
}
