/*
 * Turns mergebot settings into a MergebotConfig record ready for storage. The model overload
 * converts the UI fields into a config result, then into a JObject, and passes it with the model's
 * name and description to the explicit overload. The explicit overload sets Start to true and
 * stores the JSON as text.
 */
using Newtonsoft.Json.Linq;

using Codice.CM.Server.Devops;

using WebAdmin.DevOps.Models;
using WebAdmin.WebApi.Controllers.ConfigUi;

namespace WebAdmin.DevOps.Controllers.Mergebots
{
    internal static class MergebotConfigBuilder
    {
        /// <summary>
        /// Conversion chain: UI fields, then ConfigResult, then config entries, then JObject.
        /// Display name and description are taken from the model.
        /// </summary>
        internal static MergebotConfig Build(
            string mergebotType,
            MergebotConfigModel configModel,
            string connApiKey)
        {
            ConfigResult configResult = MergebotConfigUIResult.Build(
                configModel.ConfigurationFields);

            JObject jsonConfig = JsonConfig.BuildJsonObject(
                ConfigBuilder.BuildFromUIResult(configResult));

            return Build(
                configModel.DisplayName,
                configModel.Description,
                mergebotType,
                jsonConfig,
                connApiKey);
        }

        internal static MergebotConfig Build(
            string name,
            string description,
            string mergebotType,
            JObject configuration,
            string connApiKey)
        {
            // Start is always true here. JObject.ToString writes indented JSON text, and that
            // string is what gets persisted.
            return new MergebotConfig
            {
                Name = name,
                Description = description,
                Type = mergebotType,
                ApiKey = connApiKey,
                Start = true,
                Configuration = configuration.ToString()
            };
        }
    }
}
