using System.Collections.Generic;

using WebAdmin.WebApi.Controllers.Config;

namespace WebAdmin.WebApi.Controllers.ConfigUi
{
    /// <summary>
    /// Turns the values read from a configuration form into the entry tree that is stored.
    /// </summary>
    public static class ConfigBuilder
    {
        public static List<ConfigEntry> BuildFromUIResult(ConfigResult result)
        {
            return Config.ConfigBuilder.BuildConfig(result.Values);
        }
    }
}
